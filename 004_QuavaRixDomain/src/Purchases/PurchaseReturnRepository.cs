/*
 * Reads purchase returns and writes or cancels them. The query methods open their own read
 * session, while Insert and Delete run inside the session the caller passes in. Insert checks that
 * the purchase is completed and that each line stays within what is purchased and still held in
 * stock. It then takes the goods out of their batches, records stock movements and lines, lowers
 * the purchase balance and posts a negative supplier ledger entry. Delete reverses each of these
 * steps from the stored lines and then deletes the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Purchase-return persistence. Creating a return takes the goods out of their batches, lowers the
/// supplier's balance and reduces the purchase's outstanding balance. All in the caller's single
/// transaction; success notifications are the caller's.
/// </summary>
public sealed class PurchaseReturnRepository
{
    /// <summary>
    /// The LEFT JOINs keep a return listed even when its supplier or purchase row no longer exists;
    /// the joined names are then null.
    /// </summary>
    private const string HeadSelect =
        "SELECT pr.*, s.company_name as supplier_name, p.invoice_number as purchase_invoice_number\r\n" +
        "FROM purchase_returns pr\r\n" +
        "LEFT JOIN suppliers s ON pr.supplier_id = s.id\r\n" +
        "LEFT JOIN purchases p ON pr.purchase_id = p.id";

    private readonly AgroDatabase database;

    public PurchaseReturnRepository(AgroDatabase database) => this.database = database;

    public IReadOnlyList<PurchaseReturn> GetAll(long? purchaseId = null, long? supplierId = null)
        => database.Read(session =>
        {
            // "1=1" lets each optional filter be appended with " AND …"; with both filters null,
            // every return is listed, newest date first and id breaking ties.
            var where = "1=1";
            if (purchaseId is not null) where += " AND pr.purchase_id = @purchaseId";
            if (supplierId is not null) where += " AND pr.supplier_id = @supplierId";
            return session.Query(
                    HeadSelect + " WHERE " + where +
                    " ORDER BY pr.return_date DESC, pr.id DESC",
                    new { purchaseId, supplierId })
                .Select(r => PurchaseReturn.FromRow(r))
                .ToList();
        });

    public PurchaseReturn? GetById(long id) => database.Read(session =>
    {
        var row = session.QuerySingleOrDefault(
            HeadSelect + " WHERE pr.id = @id", new { id });
        // Only this method queries the return's lines; GetAll builds heads without a line query.
        if (row is null) return null;
        var items = session.Query(
                "SELECT pri.*, pr2.name as product_name\r\n" +
                "FROM purchase_return_items pri LEFT JOIN products pr2 ON pri.product_id = pr2.id\r\n" +
                "WHERE pri.purchase_return_id = @id\r\n" +
                "ORDER BY pri.id", new { id })
            .Select(PurchaseReturnItem.FromRow)
            .ToList();
        return PurchaseReturn.FromRow(row, items);
    });

    /// <summary>Quantity already sent back per purchase-item, for enforcing the returnable remainder.</summary>
    public IReadOnlyDictionary<long, decimal> GetReturnedQtyByPurchaseItem(long purchaseId)
        => database.Read(session => GetReturnedQtyByPurchaseItem(session, purchaseId));

    /// <summary>
    /// This static overload runs inside a caller's session, so an open write transaction sees its
    /// own uncommitted lines. The sum covers every return of the purchase, per purchase item. Items
    /// never returned are absent from the map, so callers read them with a zero default.
    /// </summary>
    public static IReadOnlyDictionary<long, decimal> GetReturnedQtyByPurchaseItem(DbSession session, long purchaseId)
        => session.Query(
                "SELECT pri.purchase_item_id as item_id, COALESCE(SUM(pri.quantity),0) as returned\r\n" +
                "FROM purchase_return_items pri\r\n" +
                "JOIN purchase_returns pr ON pri.purchase_return_id = pr.id\r\n" +
                "WHERE pr.purchase_id = @purchaseId\r\n" +
                "GROUP BY pri.purchase_item_id", new { purchaseId })
            .ToDictionary(r => r.Long("item_id", 0L), r => r.Dec("returned"));

    /// <summary>
    /// Records a return against a completed purchase: takes the goods out of their batches, lowers
    /// the supplier's balance and reduces the purchase's outstanding balance. All in the caller's
    /// single transaction; success notifications are the caller's. Void callers may ignore the
    /// returned result.
    /// </summary>
    public static PurchaseReturnWrite Insert(DbSession session, NewPurchaseReturn ret, long userId)
    {
        ArgumentNullException.ThrowIfNull(ret);

        // The purchase row read here also supplies the starting balance used after the loop.
        var purchase = session.QuerySingleOrDefault("SELECT * FROM purchases WHERE id = @PurchaseId", new { ret.PurchaseId })
            ?? throw new DomainException("purchase_missing", "Purchase not found");
        // The status must equal "Completed" exactly; otherwise nothing has been written yet when
        // the exception is thrown.
        if (purchase.Text("status") != "Completed")
        {
            throw new DomainException("purchase_not_completed", "Only completed (delivered) purchases can be returned");
        }

        // One timestamp is shared by the head, the batch updates, the stock recompute and the
        // movements of this return.
        var now = LedgerPosting.Now(session);
        // The head is inserted first because its id is needed by every line and movement. The
        // total written here is replaced at the end by the sum of the accepted lines.
        var returnId = session.Insert(
            "INSERT INTO purchase_returns (return_number, purchase_id, supplier_id, return_date, total, reason, created_by, created_at)\r\n" +
            "VALUES (@ReturnNumber, @PurchaseId, @SupplierId, @returnDate, @total, @Reason, @userId, @now)",
            new
            {
                ret.ReturnNumber,
                ret.PurchaseId,
                ret.SupplierId,
                returnDate = LegacyDates.ToIso(ret.ReturnDate),
                total = Dec.ToReal(ret.Total),
                ret.Reason,
                userId,
                now,
            });

        RowIdentity.For(session, "purchase_returns", returnId);

        var totalValue = 0m;
        var returnItemIds = new List<long>();
        var movementIds = new List<long>();

        foreach (var item in ret.Items)
        {
            // Lines with zero or negative quantity are skipped without a row, movement or error.
            if (item.Quantity <= 0m) continue;

            var purchaseItem = session.QuerySingleOrDefault("SELECT * FROM purchase_items WHERE id = @PurchaseItemId", new { item.PurchaseItemId })
                ?? throw new DomainException("purchase_item_missing", $"Purchase item not found (id {item.PurchaseItemId})");
            var available = purchaseItem.Dec("quantity");
            // This sum is read within the same transaction, so a purchase item repeated in
            // ret.Items also counts the lines already inserted earlier in this loop.
            var alreadyReturned = Dec.FromDbOrZero(session.Scalar(
                "SELECT COALESCE(SUM(quantity),0) as t FROM purchase_return_items WHERE purchase_item_id = @PurchaseItemId",
                new { item.PurchaseItemId }));
            // The 0.001 tolerance absorbs rounding. For example, with 10 purchased and 7 returned,
            // a request of 3.0005 passes, but 3.002 throws.
            if (alreadyReturned + item.Quantity > available + 0.001m)
            {
                throw new DomainException("return_exceeds_purchase",
                    $"Return quantity exceeds purchased quantity for {item.ProductName ?? "item"}");
            }

            // The default label is used only for the batch lookup and the error text; the stored
            // line keeps item.BatchNumber as given.
            var batchNumber = string.IsNullOrEmpty(item.BatchNumber) ? "BATCH-001" : item.BatchNumber;
            var target = PurchaseRepository.TargetBatch(session, item.BatchId, item.ProductId, batchNumber);

            // A batch that cannot be resolved counts as holding 0. For example, with 4 held,
            // returning 5 throws, because the rest was already sold.
            var held = target?.Dec("quantity") ?? 0m;
            if (held + 0.001m < item.Quantity)
            {
                throw new DomainException("return_stock_sold",
                    $"Not enough stock left to return {item.ProductName ?? "this item"} — only {DartText.ToStringAsFixed(held, 0)} " +
                    $"available in batch {batchNumber} (the rest has already been sold).");
            }

            if (target is null)
            {
                throw new InvalidOperationException("Null check operator used on a null value");
            }
            // Stock is taken from the resolved batch's id. The movement records item.BatchId, which
            // can be null or differ from it; the return line records the resolved batch's id.
            var batchIdForMovement = target.Long("id", 0L);
            // A negative delta removes the returned quantity from the resolved batch.
            StockAllocator.AddToActiveBatch(session, batchIdForMovement, -item.Quantity, now);

            // The product total is recomputed after the batch change, so the movement records the
            // level after the return.
            var resulting = StockCache.Recompute(session, item.ProductId, now);
            movementIds.Add(StockMovements.Record(session, new NewStockMovement(
                item.ProductId, item.BatchId, "Purchase Return", -item.Quantity, resulting,
                returnId, "purchase_return", $"Return: {ret.ReturnNumber}", userId, now)).Id);

            // The line stores the resolved batch id, which Delete later uses first to put the
            // stock back.
            var returnItemId = session.Insert(
                "INSERT INTO purchase_return_items (purchase_return_id, purchase_item_id, product_id, batch_id, batch_number, quantity,\r\n" +
                "  unit_type, purchase_price, total)\r\n" +
                "VALUES (@returnId, @PurchaseItemId, @ProductId, @BatchId, @BatchNumber, @quantity, @UnitType, @price, @total)",
                new
                {
                    returnId,
                    item.PurchaseItemId,
                    item.ProductId,
                    BatchId = batchIdForMovement,
                    item.BatchNumber,
                    quantity = Dec.ToReal(item.Quantity),
                    item.UnitType,
                    price = Dec.ToReal(item.PurchasePrice),
                    total = Dec.ToReal(item.Total),
                });
            RowIdentity.For(session, "purchase_return_items", returnItemId);
            returnItemIds.Add(returnItemId);
            // The head total adds up each line's Total as supplied; it is not recomputed from
            // quantity and price.
            totalValue += item.Total;
        }

        session.Execute("UPDATE purchase_returns SET total = @total WHERE id = @returnId",
            new { total = Dec.ToReal(totalValue), returnId });

        // reduce the purchase's outstanding balance by the returned value (never below zero)
        var oldBalance = purchase.Dec("balance");
        // The reduction is capped at the balance. For example, a balance of 300 and a return of
        // 500 leave 0. A balance of zero or less is left unchanged.
        if (oldBalance > 0m)
        {
            var reversed = totalValue < oldBalance ? totalValue : oldBalance;
            session.Execute("UPDATE purchases SET balance = @balance WHERE id = @PurchaseId",
                new { balance = Dec.ToReal(oldBalance - reversed), ret.PurchaseId });
        }
        var postings = new List<Posted>();
        // The ledger entry is posted only if the supplier row exists. It is the full negative
        // return value, even when the purchase balance reduction was capped.
        if (PurchaseRepository.SupplierExists(session, ret.SupplierId))
        {
            postings.Add(LedgerPosting.Post(session, new PostingRequest(
                "supplier", ret.SupplierId, -totalValue, "Purchase Return",
                LedgerDescriptions.PurchaseReturn(ret.ReturnNumber, ret.PurchaseId, ret.Reason),
                returnId, "purchase_return", userId)));
        }

        return new PurchaseReturnWrite(returnId, ret.PurchaseId, totalValue, returnItemIds, movementIds, postings);
    }

    /// <summary>Cancel a purchase return — the goods return to the batches they came from,
    /// the supplier's balance and the reduced purchase balance are restored, and the return
    /// is removed. Returns <c>null</c> when no such return exists; the caller owns throwing the
    /// "not found" error.</summary>
    public static PurchaseReturnCancel? Delete(DbSession session, long returnId, long? userId)
    {
        var row = session.QuerySingleOrDefault("SELECT * FROM purchase_returns WHERE id = @returnId", new { returnId });
        // A missing return changes nothing and yields null.
        if (row is null) return null;
        // The before-snapshots of the head and the lines are taken before anything is deleted.
        var beforeEvent = PurchaseEvents.Row(session, "purchase_returns", returnId);
        var purchaseId = row.Long("purchase_id", 0L);
        var supplierId = row.Long("supplier_id", 0L);
        var total = row.Dec("total");
        var returnNumber = row.Text("return_number") ?? string.Empty;

        var now = LedgerPosting.Now(session);
        // The lines are read before deletion because they drive the stock restore.
        var returnedLines = session.Query("SELECT * FROM purchase_return_items WHERE purchase_return_id = @returnId ORDER BY id", new { returnId });
        var beforeReturnItems = returnedLines.Select(r => PurchaseEvents.Row(session, "purchase_return_items", r.Long("id", 0L))).ToList();
        var removedItemMappings = new List<object?>();
        var movementIds = new List<long>();

        foreach (var line in returnedLines.Select(PurchaseReturnItem.FromRow))
        {
            var restored = 0;
            // The stock is first put back by the stored batch id. If that batch id is missing or
            // is not updated, the stock is spread by label over the product's batches, which
            // yields a count.
            if (line.BatchId is { } batchId)
            {
                if (StockAllocator.AddToActiveBatch(session, batchId, line.Quantity, now)) restored = 1;
            }
            if (restored == 0 && !string.IsNullOrEmpty(line.BatchNumber))
            {
                restored = StockAllocator.AddToActiveBatchesByLabel(session, line.ProductId, line.BatchNumber, line.Quantity, now);
            }
            // The stock cache is recomputed for every line. A movement is recorded only when at
            // least one batch took the stock back, but the line is deleted in either case.
            var resulting = StockCache.Recompute(session, line.ProductId, now);
            if (restored > 0)
            {
                movementIds.Add(StockMovements.Record(session, new NewStockMovement(
                    line.ProductId, line.BatchId, "Purchase Return Cancelled", line.Quantity, resulting,
                    returnId, "purchase_return", LedgerDescriptions.ReturnCancelled(returnNumber), userId, now)).Id);
            }
            // Each removed line records how many batches received its stock.
            removedItemMappings.Add(new
            {
                RowKey = line.Id,
                BatchRestored = restored,
            });
        }

        var purchase = session.QuerySingleOrDefault("SELECT * FROM purchases WHERE id = @purchaseId", new { purchaseId });
        // If the purchase row is gone, its balance is skipped; the ledger and the deletions still
        // proceed.
        if (purchase is not null)
        {
            // The reinstatement equals the gap between the full outstanding amount and the current
            // balance, capped by this return's total. For example, total 1000, paid 400 and
            // balance 100 give a gap of 500. A 500 return restores the balance to 600.
            var oldBalance = purchase.Dec("balance");
            // The balance the return reduced, put back now (capped by the return's total).
            var reinstated = Decimal.Min(Decimal.Max(Decimal.Max(0m, purchase.Dec("total") - purchase.Dec("paid_amount")) - oldBalance, 0m), total);
            if (reinstated > 0m)
            {
                session.Execute("UPDATE purchases SET balance = @balance WHERE id = @purchaseId",
                    new { balance = Dec.ToReal(oldBalance + reinstated), purchaseId });
            }
        }

        var postings = new List<Posted>();
        // The positive total offsets the negative supplier posting made by Insert, again only when
        // the supplier exists.
        if (PurchaseRepository.SupplierExists(session, supplierId))
        {
            postings.Add(LedgerPosting.Post(session, new PostingRequest(
                "supplier", supplierId, total, "Purchase Return Cancelled",
                LedgerDescriptions.ReturnCancelled(returnNumber),
                returnId, "purchase_return", userId)));
        }

        // The lines are deleted before their head row.
        session.Execute("DELETE FROM purchase_return_items WHERE purchase_return_id = @returnId", new { returnId });
        session.Execute("DELETE FROM purchase_returns WHERE id = @returnId", new { returnId });

        return new PurchaseReturnCancel(returnId, purchaseId, supplierId, beforeEvent, beforeReturnItems, removedItemMappings, movementIds, postings);
    }
}
