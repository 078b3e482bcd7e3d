using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Returns;

/// <summary>
/// Sale returns — goods coming back from a customer against a posted sale.
///
/// One engine serves both the retail and the wholesale channel. Everything
/// that differs is carried by <see cref="ReturnBook"/>.
/// </summary>
public sealed class SaleReturnRepository
{
    private readonly AgroDatabase _db;

    /// <summary>Expense category for sale-return cash refunds.</summary>
    public const string RefundExpenseCategory = "Sale Return Refund";

    /// <summary>Supplier account identifier.</summary>
    public const string SupplierPartyType = "supplier";

    public SaleReturnRepository(AgroDatabase database) => _db = database;

    public IReadOnlyList<SaleReturn> GetAll(
        ReturnBook book, long? saleId = null, long? customerId = null) =>
        _db.Read(s => GetAll(s, book, saleId, customerId));

    public static IReadOnlyList<SaleReturn> GetAll(
        DbSession session, ReturnBook book, long? saleId = null, long? customerId = null)
    {
        ArgumentNullException.ThrowIfNull(book);
        var where = "1=1";
        if (saleId != null) where += " AND sr.sale_id = @saleId";
        if (customerId != null) where += " AND sr.customer_id = @customerId";

        return session.Query(
            $"""
            SELECT sr.*, s.invoice_number as sale_invoice_number
            FROM {book.ReturnsTable} sr
            LEFT JOIN {book.BillsTable} s ON sr.sale_id = s.id
            WHERE {where}
            ORDER BY sr.return_date DESC, sr.id DESC
            """,
            new { saleId, customerId }).Select(r => SaleReturn.FromRow(r)).ToList();
    }

    /// <summary>
    /// One return with its items. Header and items are read inside the
    /// caller's session so they are one consistent snapshot.
    /// </summary>
    public SaleReturn GetById(ReturnBook book, long id) =>
        _db.Read(s => GetById(s, book, id));

    public static SaleReturn? GetById(DbSession session, ReturnBook book, long id)
    {
        ArgumentNullException.ThrowIfNull(book);
        var row = session.QuerySingleOrDefault(
            $"""
            SELECT sr.*, s.invoice_number as sale_invoice_number
            FROM {book.ReturnsTable} sr
            LEFT JOIN {book.BillsTable} s ON sr.sale_id = s.id
            WHERE sr.id = @id
            """,
            new { id });
        if (row is null) return null;

        var items = session.Query(
                $"SELECT * FROM {book.ReturnItemsTable} WHERE sale_return_id = @id ORDER BY id",
                new { id })
            .Select(SaleReturnItem.FromRow).ToList();

        return SaleReturn.FromRow(row, items);
    }

    /// <summary>
    /// How much of each sold line has already been returned against a sale —
    /// keyed by sale-item id. The POS uses it to stop a second return exceeding
    /// what the customer bought.
    /// </summary>
    public IReadOnlyDictionary<long, decimal> GetReturnedQtyBySaleItem(ReturnBook book, long saleId) =>
        _db.Read(s => GetReturnedQtyBySaleItem(s, book, saleId));

    public static IReadOnlyDictionary<long, decimal> GetReturnedQtyBySaleItem(
        DbSession session, ReturnBook book, long saleId)
    {
        ArgumentNullException.ThrowIfNull(book);
        var rows = session.Query(
            $"""
            SELECT sri.sale_item_id as item_id, COALESCE(SUM(sri.quantity),0) as returned
            FROM {book.ReturnItemsTable} sri
            JOIN {book.ReturnsTable} sr ON sri.sale_return_id = sr.id
            WHERE sr.sale_id = @saleId
            GROUP BY sri.sale_item_id
            """,
            new { saleId });
        return rows.ToDictionary(
            r => r.Long("item_id"), r => r.Dec("returned"));
    }

    public static PostedReturn InsertWithin(
        DbSession session, ReturnBook book, SaleReturnDraft ret, long userId)
    {
        ArgumentNullException.ThrowIfNull(book);
        ArgumentNullException.ThrowIfNull(ret);

        var clock = session.Database.Clock;
        var ts = LegacyDates.ToIso(clock.LocalNow);

        // The parent bill clamps the refund against what was paid or owed and
        // is the document this return was raised against — read it first.
        var parent = session.QuerySingleOrDefault(
                $"SELECT * FROM {book.BillsTable} WHERE id = @id",
                new { id = ret.SaleId })
            ?? throw new DomainException("return_sale_not_found", "Sale not found");
        // Only the "Deleted" status blocks a return; any other status is accepted.
        if (parent.Text("status") == "Deleted")
            throw new DomainException(
                "return_sale_deleted",
                "This sale has been deleted — nothing to return against");
        var invoiceNumber = parent.Text("invoice_number") ?? string.Empty;

        // A wholesale bill raised against a supplier makes this a supplier return.
        var supplierReturn = book.IsWholesale && parent.Text("party_type") == SupplierPartyType;

        // ---- Stage 1: saleReturns -------------------------------------------
        var returnId = session.Insert(
            $"""
            INSERT INTO {book.ReturnsTable} (return_number, sale_id, customer_id, customer_name, return_date, total, refund_mode, restock, reason, created_by, created_at)
            VALUES (@ReturnNumber, @SaleId, @CustomerId, @CustomerName, @ReturnDate, 0.0, @mode, @restock, @Reason, @userId, @now)
            """,
            new
            {
                ret.ReturnNumber, ret.SaleId, ret.CustomerId, ret.CustomerName, ret.ReturnDate,
                mode = RefundModes.FromDb(ret.RefundMode),
                restock = ret.Restock ? 1 : 0, ret.Reason, userId, now = ts,
            });
        var returnUuid = RowIdentity.For(session, book.ReturnsTable, returnId);

        // Mark the return as a supplier return so the account, the refund expense
        // and the filters all know who the bill was against.
        if (supplierReturn)
        {
            // The table name is fixed here because only the wholesale book reaches this branch.
            session.Execute(
                "UPDATE wholesale_returns SET party_type = @type WHERE id = @returnId",
                new { type = SupplierPartyType, returnId });
        }

        // ---- Stage 2: items, restock, sale totals ---------------------------
        var total = 0m;
        var lines = new List<RestockedLine>();
        foreach (var item in ret.Items)
        {
            // Zero or negative lines are skipped, leaving no item row and adding nothing to the
            // total.
            if (item.Quantity <= 0m) continue;

            var saleItem = session.QuerySingleOrDefault(
                    $"SELECT * FROM {book.BillItemsTable} WHERE id = @id",
                    new { id = item.SaleItemId })
                ?? throw new DomainException(
                    "return_line_not_found", $"Sale item not found (id {item.SaleItemId})");
            var soldQty = saleItem.Dec("quantity");

            // Already-returned quantity for this line + this return ≤ sold qty
            var returnedQty = session.Scalar(
                $"SELECT COALESCE(SUM(quantity),0) as t FROM {book.ReturnItemsTable} WHERE sale_item_id = @id",
                new { id = item.SaleItemId }).FromDbOrZero();
            // The sum already includes returns of this line posted earlier; the 0.001 allowance
            // absorbs rounding on fractional quantities. Example: sold 5, returned 3 before,
            // returning 2 passes; returning 2.01 fails.
            if (returnedQty + item.Quantity > soldQty + 0.001m)
                throw new DomainException(
                    "return_above_sold",
                    $"Return quantity exceeds sold quantity for {item.ProductName ?? "item"}");

            var allocations = new List<BatchAllocation>();
            var createdBatchIds = new List<long>();
            RecordedMovement? movement = null;

            // Batch-stock restore. The goods go back into the same batches they
            // were issued from, read off the sale line's batch_allocations
            // column; the line's single batch_id cannot tell which batch a
            // split line drew from.
            if (ret.Restock)
            {
                // Rows without the column, or with an empty value, fall back to the line's own
                // batch below.
                var saleAllocations = saleItem.Has("batch_allocations")
                    ? BatchAllocations.Parse(saleItem.Text("batch_allocations"))
                    : Array.Empty<BatchAllocation>();

                // soldQty > 0 guards the division for the scale.
                if (saleAllocations.Count > 0 && soldQty > 0m)
                {
                    // Each issued batch that is still open takes back its share
                    // of the return: its issued quantity scaled by returned / sold.
                    var scale = item.Quantity / soldQty;
                    var restocked = 0m;

                    // The last issued batch that is still open takes whatever is
                    // left of the return instead of its scaled share.
                    var counterIndex = -1;
                    for (var i = 0; i < saleAllocations.Count; i++)
                        if (IsActiveBatch(session, saleAllocations[i].BatchId))
                            counterIndex = i;

                    for (var i = 0; i < saleAllocations.Count; i++)
                    {
                        var alloc = saleAllocations[i];
                        // The last open batch takes the remainder rather than its scaled share, so
                        // rounding in the scaled shares cannot leave part of the return unplaced.
                        // Example: sold 3 from batches of 1 and 2, returning 2 gives scale 2/3;
                        // the first batch takes 0.666…, the second takes 2 − 0.666… = 1.333….
                        var share = i == counterIndex ? item.Quantity - restocked : alloc.Qty * scale;
                        if (share <= 0m) continue;

                        // A batch that is closed, or outside this branch's write filter, refuses
                        // the goods and they count as untraced instead.
                        if (StockAllocator.AddToActiveBatch(session, alloc.BatchId, share, ts))
                        {
                            allocations.Add(new BatchAllocation(alloc.BatchId, share));
                            restocked += share;
                        }
                    }

                    // Whatever could not go back to its issued batch goes to the
                    // open batch carrying the sale's label, or else to a fresh
                    // return batch.
                    var untraced = item.Quantity - restocked;
                    // Leftovers of a thousandth or less are treated as rounding and are not
                    // restocked anywhere.
                    if (untraced > 0.001m)
                    {
                        // Untraced goods go to the open batch with the label sent on the return
                        // line, ahead of a new batch.
                        var counter = ActiveBatchWithLabel(session, item.ProductId, item.BatchNumber);
                        if (counter is { } counterId)
                        {
                            StockAllocator.AddToActiveBatch(session, counterId, untraced, ts);
                            allocations.Add(new BatchAllocation(counterId, untraced));
                        }
                        else
                        {
                            var freshId = InsertReturnBatch(session, item, untraced, clock, ts);
                            createdBatchIds.Add(freshId);
                            allocations.Add(new BatchAllocation(freshId, untraced));
                        }
                    }
                }
                else if (item.BatchId is { } batchId)
                {
                    // A line without issued allocations returns into its own
                    // batch if that batch is still open.
                    if (StockAllocator.AddToActiveBatch(session, batchId, item.Quantity, ts))
                        allocations.Add(new BatchAllocation(batchId, item.Quantity));
                }

                // Reached when the branches above placed nothing, such as a closed own batch or an
                // item without a batch id.
                if (allocations.Count == 0 && !string.IsNullOrEmpty(item.BatchNumber))
                {
                    // Nothing restocked yet: the open batch bearing the line's
                    // label takes the goods.
                    var named = ActiveBatchWithLabel(session, item.ProductId, item.BatchNumber);
                    if (named is { } namedId)
                    {
                        StockAllocator.AddToActiveBatch(session, namedId, item.Quantity, ts);
                        allocations.Add(new BatchAllocation(namedId, item.Quantity));
                    }
                }

                // A fresh batch is the last resort, so a restocked return always ends up with at
                // least one allocation.
                if (allocations.Count == 0)
                {
                    // Still nowhere to put the goods: a fresh return batch of
                    // their own.
                    var freshId = InsertReturnBatch(session, item, item.Quantity, clock, ts);
                    createdBatchIds.Add(freshId);
                    allocations.Add(new BatchAllocation(freshId, item.Quantity));
                }

                // Recompute the cached on-hand, then log the movement.
                var productOnHand = StockCache.Recompute(session, item.ProductId, ts);
                movement = StockMovements.Record(session, new(
                    item.ProductId,
                    allocations.Count > 0 ? allocations[0].BatchId : item.BatchId,
                    book.MovementType,
                    item.Quantity,
                    productOnHand,
                    returnId,
                    book.ReferenceType,
                    $"Return: {ret.ReturnNumber} (Invoice {invoiceNumber})",
                    userId,
                    ts));
            }

            var returnItemId = session.Insert(
                $"""
                INSERT INTO {book.ReturnItemsTable} (sale_item_id, product_id, product_name, batch_id, batch_number, quantity, unit_type, sale_price, total, sale_return_id, restock_allocations)
                VALUES (@SaleItemId, @ProductId, @ProductName, @BatchId, @BatchNumber, @quantity, @UnitType, @salePrice, @total, @returnId, @allocations)
                """,
                new
                {
                    item.SaleItemId, item.ProductId, item.ProductName, item.BatchId, item.BatchNumber,
                    quantity = item.Quantity.ToReal(), item.UnitType, salePrice = item.SalePrice.ToReal(),
                    total = item.Total.ToReal(), returnId,
                    allocations = allocations.Count == 0 ? null : BatchAllocations.ToJson(allocations),
                });
            RowIdentity.For(session, book.ReturnItemsTable, returnItemId);

            lines.Add(new RestockedLine(returnItemId, item.ProductId, allocations, createdBatchIds, movement));
            total += item.Total;
        }

        session.Execute(
            $"UPDATE {book.ReturnsTable} SET total = @total WHERE id = @returnId",
            new { total = total.ToReal(), returnId });

        // Refund handling against the parent bill.
        var parentBalance = parent.Dec("balance");
        var parentPaid = parent.Dec("paid_amount");
        var fromAdvance = PaymentMethods.IsFromAdvance(parent.Text("payment_mode"));

        var grandTotal = parent.Dec("total");
        // Excludes this return, whose total was already written above, so it is not counted twice
        // against the invoice total.
        var alreadyReturned = session.Scalar(
            $"SELECT COALESCE(SUM(total),0) as t FROM {book.ReturnsTable} WHERE sale_id = @saleId AND id != @returnId",
            new { saleId = ret.SaleId, returnId }).FromDbOrZero();
        // Runs after the items are inserted and the stock moved; the throw relies on the caller's
        // session discarding those writes.
        if (alreadyReturned + total > grandTotal + 0.001m)
            throw new DomainException(
                "return_above_invoice",
                $"Return value exceeds what is left on this invoice (Rs. {(grandTotal - alreadyReturned).ToStringAsFixed(0)} remaining).");

        var isCash = RefundModes.FromDb(ret.RefundMode) == "Cash";
        if (isCash)
        {
            // Checked only after the items and stock are written; the throw relies on the caller
            // discarding the session.
            if (fromAdvance)
                // Goods paid for from an advance have no cash at the counter to
                // hand back; the value belongs on the customer's account.
                throw new DomainException(
                    "return_cash_from_advance",
                    "These goods were paid for from an advance, not at the counter, so " +
                    "there is no cash to hand back. Use \"Adjust in Balance\" — the " +
                    "value returns to the customer as credit.");
            // Checked against paid_amount as read at the start, so after this update paid_amount
            // stays at zero or above.
            if (total > parentPaid + 0.001m)
                // A cash refund cannot exceed what was actually paid on the bill.
                throw new DomainException(
                    "return_cash_above_paid",
                    $"Cash refund of Rs. {total.ToStringAsFixed(0)} exceeds the " +
                    $"Rs. {parentPaid.ToStringAsFixed(0)} actually paid on this invoice. " +
                    "Use \"Adjust in Balance\" for the remainder.");
            session.Execute(
                $"UPDATE {book.BillsTable} SET paid_amount = @paid WHERE id = @saleId",
                new { paid = (parentPaid - total).ToReal(), saleId = ret.SaleId });
        }
        else
        {
            // A balance adjustment lowers the balance by at most what is still owed, so the
            // balance never goes below zero. Example: balance 300, return 500 gives balance 0.
            var reduce = total < parentBalance ? total : parentBalance;
            session.Execute(
                $"UPDATE {book.BillsTable} SET balance = @balance WHERE id = @saleId",
                new { balance = (parentBalance - reduce).ToReal(), saleId = ret.SaleId });
        }

        WrittenLedgerRow? partyLedger = null;
        long? refundExpenseId = null;
        long? destinationPartyId = null;

        if (supplierReturn)
        {
            // The supplier's account: a cash refund books an expense and leaves
            // the balance alone; otherwise the return value moves onto the
            // account.
            if (ret.CustomerId is { } sid && SupplierExists(session, sid))
            {
                // The expense is only booked for an existing supplier account here; the else
                // branch books it when there is none.
                if (isCash)
                    refundExpenseId = RefundExpense.Insert(session, book, returnId, ret, invoiceNumber, total, userId, ts);

                // A positive delta moves the return value onto the supplier account; a cash refund
                // passes 0 but still gets a ledger row showing the refund.
                var move = PartyBalance.ApplyDelta(
                    session, SupplierPartyType, sid, isCash ? 0m : total, ts);
                partyLedger = LedgerPosting.Insert(session, new LedgerRow(
                    move.Type, move.Id, book.MovementType,
                    move.Amount, move.BalanceAfter,
                    isCash
                        ? LedgerDescriptions.SaleReturnCashRefund(
                            ret.ReturnNumber, invoiceNumber, total, ret.Reason)
                        : LedgerDescriptions.SaleReturn(
                            ret.ReturnNumber, invoiceNumber, ret.Reason),
                    ts, ts, returnId, book.ReferenceType, userId));
                destinationPartyId = sid;
            }
            else
            {
                // No supplier account to land on, but a cash refund still
                // books its expense.
                if (isCash)
                    refundExpenseId = RefundExpense.Insert(session, book, returnId, ret, invoiceNumber, total, userId, ts);
            }
        }
        else
        {
            // Retail channel: a balance adjustment moves the return's own
            // customer account; a cash refund books an expense and, when the
            // customer has an account, a zero-amount ledger entry.
            if (!isCash && ret.CustomerId is { } cid && PartyBalanceOf(session, book, cid) is { } pb)
            {
                // The return lowers what the customer owes, and may make the balance negative.
                var newBalance = pb - total;
                PartyBalance.WriteBalance(session, book.PartyEntityType, cid, newBalance, ts);
                partyLedger = LedgerPosting.Insert(session, new LedgerRow(
                    book.PartyEntityType, cid, book.MovementType,
                    -total, newBalance,
                    LedgerDescriptions.SaleReturn(ret.ReturnNumber, invoiceNumber, ret.Reason),
                    ts, ts, returnId, book.ReferenceType, userId));
                destinationPartyId = cid;
            }
            else if (isCash)
            {
                refundExpenseId = RefundExpense.Insert(session, book, returnId, ret, invoiceNumber, total, userId, ts);
                // The zero-amount row records the cash refund on the account at its current
                // balance without moving it.
                if (ret.CustomerId is { } partyId && PartyBalanceOf(session, book, partyId) is { } partyBal)
                {
                    partyLedger = LedgerPosting.Insert(session, new LedgerRow(
                        book.PartyEntityType, partyId, book.MovementType,
                        0m, partyBal,
                        LedgerDescriptions.SaleReturnCashRefund(
                            ret.ReturnNumber, invoiceNumber, total, ret.Reason),
                        ts, ts, returnId, book.ReferenceType, userId));
                    destinationPartyId = partyId;
                }
            }
        }

        return new PostedReturn(
            book, returnId, returnUuid, ret.SaleId, total, lines, partyLedger,
            refundExpenseId, destinationPartyId)
        {
            SupplierParty = supplierReturn,
        };
    }

    /// <summary>
    /// Removes a posted return, reversing its restock, the bill, the party
    /// account and any refund expense.
    ///
    /// Returns null when the return is already gone (an offline replay running
    /// twice), because a second cancel would otherwise re-reverse the account.
    ///
    /// Goods come back OUT of the batches they were restocked into. If any of
    /// those batches no longer holds its share, the cancel is refused.
    /// </summary>
    public static CancelledReturn? CancelWithin(
        DbSession session, ReturnBook book, long returnId, long? userId)
    {
        ArgumentNullException.ThrowIfNull(book);
        var ts = LegacyDates.ToIso(session.Database.Clock.LocalNow);

        var ret = session.QuerySingleOrDefault(
            $"SELECT * FROM {book.ReturnsTable} WHERE id = @returnId",
            new { returnId });
        // A second cancel of the same return finds no row and returns null here, before any
        // account or stock is touched.
        if (ret is null) return null;

        // Snapshots are taken before any delete so the returned result can carry the full removed
        // rows.
        var retSnap = RowPayload.Snapshot(session, book.ReturnsTable, returnId);

        var saleId = ret.Long("sale_id");
        var customerId = ret.NullableLong("customer_id");
        var retTotal = ret.Dec("total");
        var cashRefund = RefundModes.FromDb(ret.Text("refund_mode")) == "Cash";

        // A null restock flag counts as restocked, so such rows go through the stock reversal
        // below.
        var refundedBack = ret.NullableLong("restock") is null or 1;
        var returnNumber = ret.Text("return_number") ?? string.Empty;

        var wholesaleReturn = book.IsWholesale
            && ret.Has("party_type")
            && ret.Text("party_type") == SupplierPartyType;

        var items = session.Query(
            $"SELECT * FROM {book.ReturnItemsTable} WHERE sale_return_id = @returnId ORDER BY id",
            new { returnId });
        // Taken up front because the item rows are deleted at the end.
        var itemSnaps = items.Select(r =>
                RowPayload.Snapshot(session, book.ReturnItemsTable, r.Long("id")))
            .ToList();
        var cancelledLines = new List<CancelledLine>();

        foreach (var row in items)
        {
            var returned = SaleReturnItem.FromRow(row);

            // The return did not restock, so there is no stock to take back.
            if (!refundedBack)
            {
                cancelledLines.Add(new CancelledLine(
                    returned.Id, returned.ProductId, Array.Empty<BatchAllocation>(), null));
                continue;
            }

            // The batches the goods actually went into. Rows restocked before
            // the column existed only named one.
            IReadOnlyList<BatchAllocation> allocations;
            // Falls back to the line's single batch_id, taking the whole quantity back out of it.
            if (returned.RestockAllocations.Count > 0)
                allocations = returned.RestockAllocations;
            else if (returned.BatchId is { } fromBatch)
                allocations =
                [
                    new BatchAllocation(fromBatch, returned.Quantity),
                ];
            else
                allocations = Array.Empty<BatchAllocation>();

            // Throws before any stock moves on this line, but earlier lines may already have been
            // reversed; the caller's session must discard them.
            if (allocations.Count == 0)
                throw new DomainException(
                    "return_cancel_untraceable",
                    "Cannot cancel this return — the stock it restored can no longer be " +
                    "traced to a batch. Adjust stock manually instead.");

            // All-or-nothing: if any batch this return filled has since been
            // decremented below its share, nothing comes out, so refuse the
            // whole cancel rather than reverse part of it.
            foreach (var alloc in allocations)
            {
                // A batch that is closed or outside this branch's filter reads as 0 on hand, which
                // refuses the cancel for any positive share.
                var onHand = session.QuerySingleOrDefault(
                        "SELECT quantity FROM product_batches WHERE id = @id AND is_active = 1"
                        + BranchStock.WriteFilter(session, "id"),
                        new { id = alloc.BatchId })
                    ?.Dec("quantity") ?? 0m;
                // Every batch of the line is checked before any is decremented, so one line is
                // never reversed partly.
                if (onHand + 0.001m < alloc.Qty)
                    throw new DomainException(
                        "return_cancel_sold_again",
                        $"Cannot cancel this return — {returned.ProductName ?? "the returned goods"} " +
                        $"have already been sold again (only {onHand.ToStringAsFixed(0)} of " +
                        $"{alloc.Qty.ToStringAsFixed(0)} left in that batch).");
            }

            // Take the goods back out of each batch they went into.
            foreach (var alloc in allocations)
                StockAllocator.AddToActiveBatch(session, alloc.BatchId, -alloc.Qty, ts);

            var productOnHand = StockCache.Recompute(session, returned.ProductId, ts);
            var movement = StockMovements.Record(session, new(
                returned.ProductId,
                allocations[0].BatchId,
                "Sale Return Cancelled",
                -returned.Quantity,
                productOnHand,
                returnId,
                book.ReferenceType,
                "Reversal: return " + returnNumber + " cancelled",
                userId,
                ts));

            cancelledLines.Add(new CancelledLine(
                returned.Id, returned.ProductId, allocations, movement));
        }

        // ---- The kept sale gives the money back -----------------------------
        // A cash refund put paid_amount DOWN; cancelling it puts it back UP.
        // A balance adjustment lowered the balance instead; cancelling it
        // raises the balance again.
        var bill = session.QuerySingleOrDefault(
            $"SELECT * FROM {book.BillsTable} WHERE id = @saleId",
            new { saleId });
        if (bill is not null)
        {
            var billTotal = bill.Dec("total");
            var billPaid = bill.Dec("paid_amount");
            var billBal = bill.Dec("balance");

            if (cashRefund)
            {
                // The increase is not clamped; it restores the exact amount the cash refund took
                // off.
                session.Execute(
                    $"UPDATE {book.BillsTable} SET paid_amount = @paid WHERE id = @saleId",
                    new { paid = (billPaid + retTotal).ToReal(), saleId });
            }
            else
            {
                // Clamped to the invoice: cancelling two returns in the wrong
                // order must not inflate the balance past what was billed.
                var room = Math.Clamp(Math.Max(0m, billTotal - billPaid) - billBal, 0m, retTotal);
                // Nothing is written when the balance already covers everything unpaid.
                if (room > 0m)
                    session.Execute(
                        $"UPDATE {book.BillsTable} SET balance = @balance WHERE id = @saleId",
                        new { balance = (billBal + room).ToReal(), saleId });
            }
        }

        // For wholesale with a supplier, the return value flowed onto the
        // SUPPLIER's account — reverse there, not on the customer account.
        WrittenLedgerRow? partyLedger = null;
        long? destinationParty = null;
        // Refund expenses removed by this cancel.
        var removedExpenses = new List<Dictionary<string, object?>>();

        if (wholesaleReturn)
        {
            // Expenses are removed whether or not the supplier still exists, matching posting,
            // where cash always booked one.
            if (cashRefund)
                removedExpenses.AddRange(RefundExpense.Delete(session, book, returnId, returnNumber));

            if (customerId is { } sid && SupplierExists(session, sid))
            {
                // A cash refund left the supplier's balance alone, so only a
                // balance adjustment is reversed on the account.
                var move = PartyBalance.ApplyDelta(
                    session, SupplierPartyType, sid, cashRefund ? 0m : -retTotal, ts);
                partyLedger = LedgerPosting.Insert(session, new LedgerRow(
                    move.Type, move.Id, "Sale Return Cancelled", move.Amount, move.BalanceAfter,
                    cashRefund
                        ? LedgerDescriptions.SaleReturnCashRefundCancelled(returnNumber)
                        : LedgerDescriptions.ReturnCancelled(returnNumber),
                    ts, ts, returnId, book.ReferenceType, userId));
                destinationParty = sid;
            }
        }
        else
        {
            // Mirrors posting: only a balance adjustment on an existing account is put back, by
            // adding the full return total.
            if (!cashRefund && customerId is { } cid && PartyBalanceOf(session, book, cid) is { } pb)
            {
                // The return lowered the customer's outstanding; removing it
                // puts the balance back where it was.
                var newBalance = pb + retTotal;
                PartyBalance.WriteBalance(session, book.PartyEntityType, cid, newBalance, ts);
                partyLedger = LedgerPosting.Insert(session, new LedgerRow(
                    book.PartyEntityType, cid, "Sale Return Cancelled",
                    retTotal, newBalance,
                    LedgerDescriptions.ReturnCancelled(returnNumber),
                    ts, ts, returnId, book.ReferenceType, userId));
                destinationParty = cid;
            }
            else if (cashRefund)
            {
                // Retail cash refund: remove the expense and, when the customer
                // has an account, note the cancel on it without moving the balance.
                removedExpenses.AddRange(
                    RefundExpense.Delete(session, book, returnId, returnNumber));
                if (customerId is { } partyId && PartyBalanceOf(session, book, partyId) is { } partyBal)
                {
                    partyLedger = LedgerPosting.Insert(session, new LedgerRow(
                        book.PartyEntityType, partyId, "Sale Return Cancelled",
                        0m, partyBal,
                        LedgerDescriptions.SaleReturnCashRefundCancelled(returnNumber),
                        ts, ts, returnId, book.ReferenceType, userId));
                    destinationParty = partyId;
                }
            }
        }

        // Items first, then the header.
        session.Execute(
            $"DELETE FROM {book.ReturnItemsTable} WHERE sale_return_id = @returnId",
            new { returnId });
        session.Execute(
            $"DELETE FROM {book.ReturnsTable} WHERE id = @returnId",
            new { returnId });

        return new CancelledReturn(
            book,
            returnId,
            (string)retSnap["uuid"]!,
            returnNumber,
            saleId,
            cancelledLines,
            partyLedger,
            removedExpenses.Select(e => (long)e["id"]!).ToList(),
            destinationParty)
        {
            Snapshots = new ReturnSnapshots(
                retSnap,
                itemSnaps,
                removedExpenses),
            SupplierParty = wholesaleReturn,
        };
    }

    /// <summary>
    /// Shares the branch write filter with the batch reads and updates, so a batch from another
    /// branch counts as not open.
    /// </summary>
    private static bool IsActiveBatch(DbSession session, long batchId) =>
        session.Scalar(
            "SELECT 1 FROM product_batches WHERE id = @batchId AND is_active = 1"
            + BranchStock.WriteFilter(session, "id"),
            new { batchId }) is not null;

    /// <summary>
    /// The open batch of the product that bears the given label, when one
    /// exists.
    /// </summary>
    private static long? ActiveBatchWithLabel(
        DbSession session, long productId, string batchNumber) =>
        session.Scalar(
            "SELECT id FROM product_batches WHERE product_id = @productId "
            + "AND batch_number = @batchNumber AND is_active = 1"
            + BranchStock.WriteFilter(session, "id")
            + " ORDER BY id LIMIT 1",
            new { productId, batchNumber }) as long?;

    /// <summary>
    /// A fresh batch for returned goods, labelled by
    /// ReturnNumbers.ReturnBatchLabel.
    /// </summary>
    private static long InsertReturnBatch(
        DbSession session, SaleReturnLineDraft item, decimal quantity, IClock clock, string now)
    {
        // The return batch carries the product's current purchase price.
        var price = session.QuerySingleOrDefault(
                "SELECT purchase_price FROM products WHERE id = @id",
                new { id = item.ProductId })
            ?.NullableDec("purchase_price") ?? 0m;

        return ProductBatchRepository.Insert(
            session,
            new NewProductBatch
            {
                ProductId = item.ProductId,
                BatchNumber = ReturnNumbers.ReturnBatchLabel(clock),
                Quantity = quantity,
                PurchasePrice = price,
                UnitType = item.UnitType ?? "Nos",
            },
            now);
    }

    private static bool SupplierExists(DbSession session, long supplierId) =>
        session.Scalar(
            "SELECT 1 FROM suppliers WHERE id = @supplierId",
            new { supplierId }) is not null;

    /// <summary>
    /// Null means no party row, and callers then skip any account movement or ledger entry.
    /// </summary>
    private static decimal? PartyBalanceOf(DbSession session, ReturnBook book, long partyId)
    {
        var row = session.QuerySingleOrDefault(
            $"SELECT balance FROM {book.PartyTable} WHERE id = @partyId",
            new { partyId });
        return row?.Dec("balance");
    }
}
