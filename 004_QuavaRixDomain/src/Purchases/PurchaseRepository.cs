using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Purchase reads and writes. A faithful port of Dart's
/// <c>PurchaseRepository</c> (with its <c>PurchaseCore</c> orchestrator
/// folded in).
/// </summary>
public sealed class PurchaseRepository
{
    private const string HeaderSql = """
        SELECT p.*, s.company_name as supplier_name
        FROM purchases p LEFT JOIN suppliers s ON p.supplier_id = s.id
        WHERE p.id = @id
        """;

    private const string ItemsSql = """
        SELECT pi.*, pr.name as product_name
        FROM purchase_items pi LEFT JOIN products pr ON pi.product_id = pr.id
        WHERE pi.purchase_id = @id
        ORDER BY pi.id
        """;

    /// <summary>
    /// The literal reason shown when delivering a deleted purchase, kept
    /// byte-for-byte for the audit trail. Mirrors Dart's
    /// <c>PurchaseRepository.deletedCannotBeDelivered</c>.
    /// </summary>
    public const string DeletedCannotBeDelivered = "This purchase was deleted, so it cannot be received into stock.";

    private readonly AgroDatabase _database;

    public PurchaseRepository(AgroDatabase database)
    {
        _database = database;
    }

    /// <summary>All purchases with their item counts (no line items loaded).</summary>
    public IReadOnlyList<Purchase> GetAll(long? supplierId = null, DateTime? from = null, DateTime? to = null)
        => _database.Read(s => GetAll(s, supplierId, from, to));

    public static IReadOnlyList<Purchase> GetAll(
        DbSession session,
        long? supplierId = null,
        DateTime? from = null,
        DateTime? to = null)
    {
        var rows = session.Query(HeadSql(supplierId, from, to), HeadArgs(supplierId, from, to));
        return rows.Select(r => Purchase.FromRow(r, null)).ToList();
    }

    /// <summary>
    /// All purchases with their line items loaded. The list builds its
    /// summary and the expanded row live from this, so it must carry the
    /// items rather than lazying them per row on expand. Items are fetched
    /// for every purchase in one query and grouped in memory.
    /// </summary>
    public IReadOnlyList<Purchase> GetAllWithItems(long? supplierId = null, DateTime? from = null, DateTime? to = null)
        => _database.Read(s =>
        {
            var rows = s.Query(HeadSql(supplierId, from, to), HeadArgs(supplierId, from, to));
            // Returns early so the IN query never runs with an empty id list.
            if (rows.Count == 0) return (IReadOnlyList<Purchase>)Array.Empty<Purchase>();

            var ids = rows.Select(r => r.Long("id")).ToList();
            var byPurchase = s.Query(
                    "SELECT pi.*, pr.name as product_name FROM purchase_items pi "
                    + "LEFT JOIN products pr ON pr.id = pi.product_id WHERE pi.purchase_id IN @ids ORDER BY pi.id",
                    new { ids })
                .Select(PurchaseItem.FromRow)
                .GroupBy(i => i.PurchaseId)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<PurchaseItem>)g.ToList());

            // Purchases with no items get an empty list rather than null, unlike GetAll, which
            // passes null for unloaded items.
            return rows.Select(r => Purchase.FromRow(r, byPurchase.GetValueOrDefault(r.Long("id")) ?? Array.Empty<PurchaseItem>())).ToList();
        });

    /// <summary>
    /// Every line event of a supplier's purchases, grouped by purchase,
    /// for the supplier ledger's vertical rows. One joined query
    /// regardless of how many purchases the supplier has. Mirrors Dart's
    /// <c>PurchaseRepository.itemsForSupplier</c>.
    /// </summary>
    public IReadOnlyDictionary<long, IReadOnlyList<PurchaseItem>> ItemsForSupplier(long supplierId)
        => _database.Read(s => s.Query(
                """
                SELECT pi.*, pr.name as product_name
                FROM purchase_items pi
                JOIN purchases p ON p.id = pi.purchase_id
                LEFT JOIN products pr ON pr.id = pi.product_id
                WHERE p.supplier_id = @supplierId
                ORDER BY pi.id
                """,
                new { supplierId })
            .Select(PurchaseItem.FromRow)
            .GroupBy(i => i.PurchaseId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<PurchaseItem>)g.ToList()));

    /// <summary>One purchase with its line items, or null when the id is unknown.</summary>
    public Purchase? GetById(long id) => _database.Read(s => GetById(s, id));

    public static Purchase? GetById(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault(HeaderSql, new { id });
        return row == null
            ? null
            : Purchase.FromRow(row, session.Query(ItemsSql, new { id }).Select(PurchaseItem.FromRow).ToList());
    }

    /// <summary>
    /// The total balance still owed across all suppliers. Mirrors Dart's
    /// <c>PurchaseRepository.totalSupplierPayable</c>.
    /// </summary>
    public decimal GetTotalSupplierPayable()
        => _database.Read(s => Dec.FromDbOrZero(s.Scalar(
            "SELECT COALESCE(SUM(balance), 0) as total FROM suppliers WHERE balance > 0 AND is_active = 1", null)));

    /// <summary>The four optional purchase filters, shared by both list shapes.</summary>
    private static string HeadSql(long? supplierId, DateTime? from, DateTime? to)
    {
        // Deleted purchases are hidden from every list shape built from this filter.
        var where = "p.status != 'Deleted'";
        if (supplierId != null) where += " AND p.supplier_id = @supplierId";
        if (from != null) where += " AND p.purchase_date >= @from";
        if (to != null) where += " AND p.purchase_date <= @to";
        return "SELECT p.*, s.company_name as supplier_name\n"
             + "FROM purchases p\n"
             + "LEFT JOIN suppliers s ON p.supplier_id = s.id\n"
             + "WHERE " + where + "\n"
             + "ORDER BY DATE(p.purchase_date) DESC NULLS LAST, p.created_at DESC NULLS LAST, p.id DESC";
    }

    /// <summary>
    /// The optional filters as bind parameters.
    /// </summary>
    private static object? HeadArgs(long? supplierId, DateTime? from, DateTime? to)
        => new
        {
            supplierId,
            from = from == null ? null : LegacyDates.ToIso(from.Value),
            to = to == null ? null : LegacyDates.ToIso(to.Value),
        };

    // ---- Writes ------------------------------------------------------------

    /// <summary>
    /// Save a purchase as one locally-atomic unit (records it, optionally
    /// receipts every line into stock, posts the supplier ledger and
    /// optionally a bank-side payment). Returns the new row's id and the
    /// resulting rows so the caller can push them to the cloud. Must
    /// run inside a session transaction. Mirrors Dart's
    /// <c>PurchaseCore.insert</c>.
    /// </summary>
    public static PurchaseWrite Insert(DbSession session, NewPurchase purchase, long userId, long? accountId)
    {
        ArgumentNullException.ThrowIfNull(purchase);
        var now = LedgerPosting.Now(session);

        // Money values are written through ToReal and flags as 0 or 1, matching the column forms
        // the readers expect.
        var id = session.Insert(
            "INSERT INTO purchases (invoice_number, supplier_invoice_no, supplier_id, purchase_date, subtotal, discount, tax,\n"
            + "  sale_tax, sale_tax_is_percent, income_tax, income_tax_is_percent, total, paid_amount, balance, payment_mode,\n"
            + "  notes, status, created_by, created_at)\n"
            + "VALUES (@InvoiceNumber, @SupplierInvoiceNo, @SupplierId, @purchaseDate, @subtotal, @discount, @tax,\n"
            + "  @saleTax, @saleTaxIsPercent, @incomeTax, @incomeTaxIsPercent, @total, @paid, @balance, @PaymentMode,\n"
            + "  @Notes, @Status, @userId, @now)",
            new
            {
                purchase.InvoiceNumber, purchase.SupplierInvoiceNo, purchase.SupplierId,
                purchaseDate = LegacyDates.ToIso(purchase.PurchaseDate),
                subtotal = purchase.Subtotal.ToReal(), discount = purchase.Discount.ToReal(), tax = purchase.Tax.ToReal(),
                saleTax = purchase.SaleTax.ToReal(), saleTaxIsPercent = purchase.SaleTaxIsPercent ? 1 : 0,
                incomeTax = purchase.IncomeTax.ToReal(), incomeTaxIsPercent = purchase.IncomeTaxIsPercent ? 1 : 0,
                total = purchase.Total.ToReal(), paid = purchase.PaidAmount.ToReal(), balance = purchase.Balance.ToReal(),
                purchase.PaymentMode, purchase.Notes, purchase.Status, userId, now,
            });
        // The identity is registered right after the insert, before any dependent rows reference
        // this id.
        RowIdentity.For(session, "purchases", id);

        // The "paid now" slice hits the bank account OUT immediately; credit
        // purchases (PaidAmount 0) correctly post nothing here. Mirrors
        // Dart's AccountPosting.postIfEnabled in PurchaseCore.insert.
        var bankPosting = AccountPosting.PostIfEnabled(
            session, accountId, purchase.PaymentMode, purchase.PaidAmount, "out",
            purchase.PurchaseDate, "purchase", id, reference: purchase.InvoiceNumber,
            userId: userId);

        var movementIds = new List<long>();
        var receipts = new List<Receipt>();
        // Every item also lands a product_batches row stamped with made/
        // expiry/cost/source, so the batch ledger shows real purchase detail
        // instead of reconstructing it from sales. On order-only purchases
        // ("Ordered" status, stock lands later via ConfirmDelivery),
        // batch_id stays null and is linked then. Mirrors Dart's
        // PurchaseCore.insert.
        foreach (var item in purchase.Items)
        {
            long? batchId = null;
            // Ordered purchases land no stock now, so their items keep a null batch_id until
            // ConfirmDelivery links them.
            if (purchase.Status != "Ordered")
            {
                var receipt = StockReceiver.Receive(session,
                    new ReceiptLine(item.ProductId, item.BatchNumber, item.ExpiryDate, item.Quantity,
                        item.Cost.EffectivePricePerUnit, item.UnitType, item.PackSize),
                    supplierId: purchase.SupplierId, purchaseId: id, userId: userId, now: now);
                receipts.Add(receipt);
                batchId = receipt.BatchId;
            }
            // Items are inserted after their receipt so the new batch id can be stored on the
            // line; for Ordered lines it is null.
            movementIds.Add(InsertItem(session, id, item, batchId));
        }

        var posted = new List<Posted>();
        // Ledger rows are only written for a supplier row that exists; a purchase against an
        // unknown supplier still records stock and items but posts no supplier entries.
        if (SupplierExists(session, purchase.SupplierId))
        {
            // When more was paid than the total, the whole payment is credited; otherwise the
            // credit is total minus balance, clamped to 0..Total. Example: Total 1000, Balance 400
            // gives 600; Total 1000, Paid 1200 gives 1200.
            var purchaseAmount = purchase.PaidAmount > purchase.Total
                ? purchase.PaidAmount
                : Math.Min(Math.Max(purchase.Total - purchase.Balance, 0m), purchase.Total);
            // The full total is always debited to the supplier first and any payment is credited
            // after, so the supplier ledger shows both sides even for cash purchases.
            posted.Add(LedgerPosting.Post(session, new PostingRequest(
                "supplier", purchase.SupplierId, purchase.Total,
                "Purchase",
                LedgerDescriptions.Purchase(purchase.InvoiceNumber, purchase.SupplierInvoiceNo),
                id, "purchase", userId,
                TransactionDate: LedgerPosting.DatedOn(session, purchase.PurchaseDate))));
            // The 0.001 tolerance keeps rounding residue from posting a near-zero payment row; a
            // fully credit purchase (Balance equal to Total) posts only the debit.
            if (purchaseAmount > 0.001m)
            {
                posted.Add(LedgerPosting.Post(session, new PostingRequest(
                    "supplier", purchase.SupplierId, -purchaseAmount,
                    "Payment",
                    LedgerDescriptions.PaidOnPurchase(purchase.InvoiceNumber, purchase.PaymentMode,
                        purchase.Balance, purchase.PaidAmount - purchase.Total),
                    id, "purchase", userId,
                    TransactionDate: LedgerPosting.DatedOn(session, purchase.PurchaseDate))));
            }
        }

        return new PurchaseWrite(id, movementIds, receipts, posted, bankPosting);
    }

    /// <summary>
    /// Confirm that an order has arrived: receipt every not-yet-received
    /// item into stock and flip it to Completed, so a Saved or Ordered
    /// purchase lands its batch ledger rows when the goods actually come.
    /// Returns null when the purchase is missing or already Completed.
    /// Mirrors Dart's <c>PurchaseCore.confirmDelivery</c>.
    /// </summary>
    public static PurchaseChange? ConfirmDelivery(DbSession session, long purchaseId, long userId)
    {
        var header = session.QuerySingleOrDefault(HeaderSql, new { id = purchaseId });
        // Missing and already Completed purchases return null rather than throwing, so a repeated
        // confirm is harmless and receipts no stock twice.
        if (header == null || header.Text("status") == "Completed") return null;
        // A purchase may be deleted any time before it is confirmed; the
        // delete clears its lines, so without this guard delivering would
        // still bump supplier_balances and push stock against a record that
        // no longer exists. Mirrors Dart's deletedCannotBeDelivered.
        if (header.Text("status") == "Deleted")
        {
            throw new DomainException(
                "purchase_deleted",
                DeletedCannotBeDelivered);
        }
        var purchase = Purchase.FromRow(header,
            session.Query(ItemsSql, new { id = purchaseId }).Select(PurchaseItem.FromRow).ToList());

        var now = LedgerPosting.Now(session);
        var receipts = new List<Receipt>();

        foreach (var item in purchase.Items)
        {
            // Every item is received here with receiveUnchecked set, because the Completed check
            // above is the only guard against receiving twice.
            var receipt = StockReceiver.Receive(session,
                new ReceiptLine(item.ProductId, item.BatchNumber, item.ExpiryDate, item.Quantity,
                    item.EffectivePricePerUnit, item.UnitType, item.PackSize),
                supplierId: purchase.SupplierId, purchaseId: purchaseId, userId: userId,
                now: now, advanceBookingDelivered: true);
            receipts.Add(receipt);

            // Link the placeholder item to the batch the goods now sit in.
            session.Execute("UPDATE purchase_items SET batch_id = @batchId WHERE id = @id",
                new { batchId = receipt.BatchId, id = item.Id });
        }

        // Status flips only after every line is received, so a failure mid-loop leaves the
        // purchase unconfirmed when the session transaction rolls back.
        session.Execute("UPDATE purchases SET status = @status WHERE id = @purchaseId",
            new { status = "Completed", purchaseId });

        var movementIds = receipts.Select(r => r.Movement.Id).ToList();
        // Delivery writes no ledger postings; the supplier ledger was already posted when the
        // purchase was saved.
        return new PurchaseChange(purchaseId, movementIds, Array.Empty<Posted>(), receipts);
    }

    /// <summary>
    /// Soft-delete a purchase (status becomes "Deleted"). Stock added by
    /// a Completed purchase is reversed; nothing else is removed.
    /// Returns null when the purchase is missing or already Deleted, and
    /// throws a <see cref="DomainException"/> coded
    /// <c>purchase_has_returns</c> when purchase returns exist, with
    /// <c>purchase_stock_sold</c> when a batch has already sold below
    /// this purchase's quantity. Mirrors Dart's
    /// <c>PurchaseCore.softDelete</c>.
    /// </summary>
    public static PurchaseChange? Delete(DbSession session, long purchaseId, long? userId)
    {
        var header = session.QuerySingleOrDefault(HeaderSql, new { id = purchaseId });
        // Missing and already Deleted purchases return null, so a repeated delete reverses nothing
        // twice.
        if (header == null || header.Text("status") == "Deleted") return null;

        // Any return blocks deletion, because reversing stock here would double-count quantities
        // already taken back by the return.
        var returnCount = Dec.FromDbOrZero(session.Scalar(
            "SELECT COUNT(*) as c FROM purchase_returns WHERE purchase_id = @purchaseId",
            new { purchaseId }));
        if (returnCount > 0)
        {
            throw new DomainException(
                "purchase_has_returns",
                "This purchase has returns recorded against it. Delete the returns first, or leave the purchase as-is.");
        }

        var purchase = Purchase.FromRow(header,
            session.Query(ItemsSql, new { id = purchaseId }).Select(PurchaseItem.FromRow).ToList());
        var now = LedgerPosting.Now(session);
        var movementIds = new List<long>();

        // Reverse stock added by the purchase, the exact inverse of Receive:
        // take the quantity back off the landed batch and write a negative
        // movement, so deleting a Completed purchase no longer leaves the
        // stock inflated. Only a Completed purchase moved stock in the first
        // place, so there is nothing to reverse otherwise.
        //
        // Refuse when any line's batch has already sold below this
        // purchase's quantity. Deleting then would wipe out stock this
        // purchase is no longer solely responsible for. Mirrors Dart's
        // PurchaseCore.softDelete.
        if (purchase.Status == "Completed")
        {
            foreach (var item in purchase.Items)
            {
                // An empty batch number falls back to "BATCH-001", the name looked up when the
                // line has no usable batch link.
                var batchNo = string.IsNullOrEmpty(item.BatchNumber) ? "BATCH-001" : item.BatchNumber!;
                var target = TargetBatch(session, item.BatchId, item.ProductId, batchNo);
                var onHand = target?.Dec("quantity") ?? 0m;
                // The 0.001 tolerance absorbs rounding in stored quantities. Example: 9.9995 on
                // hand against 10 bought passes; 9 against 10 refuses.
                if (onHand + 0.001m < item.Quantity)
                {
                    throw new DomainException(
                        "purchase_stock_sold",
                        $"Cannot delete this purchase — {item.ProductName ?? "an item"} has already been sold "
                        + $"(only {onHand.ToStringAsFixed(0)} of {item.Quantity.ToStringAsFixed(0)} left in batch {batchNo}). "
                        + "Record a purchase return instead.");
                }

                // Reaching here with no batch only happens when the item quantity is at most
                // 0.001, since a missing batch counts as 0 on hand.
                if (target == null)
                {
                    throw new InvalidOperationException("Null check operator used on a null value");
                }
                var batchRowId = target.Long("id");
                // Quantity comes off the batch before the cache is recomputed, so the movement
                // records the stock level after the reversal.
                StockAllocator.AddToActiveBatch(session, batchRowId, -item.Quantity, now);
                var newStock = StockCache.Recompute(session, item.ProductId, now);
                movementIds.Add(StockMovements.Record(session, new NewStockMovement(
                    item.ProductId, item.BatchId, "Purchase Deleted", -item.Quantity, newStock,
                    purchaseId, "purchase", $"Reversal: Purchase {purchase.InvoiceNumber} deleted", userId, now)).Id);
            }
        }

        var posted = new List<Posted>();
        // Reverse the ledger debit a credit purchase posted: only the
        // portion still owed (balance) was ever charged to the supplier.
        if (purchase.Balance > 0 && SupplierExists(session, purchase.SupplierId))
        {
            posted.Add(LedgerPosting.Post(session, new PostingRequest(
                "supplier", purchase.SupplierId, -purchase.Balance, "Purchase Deleted",
                LedgerDescriptions.PurchaseDeleted(purchase.InvoiceNumber), purchaseId, "purchase", userId)));
        }

        // Status changes last so a thrown refusal above leaves the purchase untouched within the
        // transaction.
        session.Execute("UPDATE purchases SET status = @status WHERE id = @purchaseId",
            new { status = "Deleted", purchaseId });

        return new PurchaseChange(purchaseId, movementIds, posted, Array.Empty<Receipt>());
    }

    /// <summary>
    /// The batch a line's reversal should act on: its recorded batch,
    /// or — for a line with no batch link — the batch the original
    /// receipt would have created. Shared with <c>PurchaseReturnRepository</c>.
    /// </summary>
    internal static DbRow? TargetBatch(DbSession session, long? batchId, long productId, string batchNo)
    {
        // The branch filter is applied to both lookups so a reversal only acts on batches the
        // current branch may write.
        var branchFilter = BranchStock.WriteFilter(session, "id");
        if (batchId != null)
        {
            var linked = session.QuerySingleOrDefault(
                "SELECT id, quantity FROM product_batches WHERE id = @id AND is_active = 1" + branchFilter,
                new { id = batchId.Value });
            // A linked batch that is inactive or outside the branch falls through to the lookup by
            // product and batch number.
            if (linked != null) return linked;
        }

        // When several batches share the number, the oldest id is taken so the choice is stable.
        return session.QuerySingleOrDefault(
            "SELECT id, quantity FROM product_batches WHERE product_id = @productId AND batch_number = @batchNo AND is_active = 1"
            + branchFilter + " ORDER BY id LIMIT 1",
            new { productId, batchNo });
    }

    internal static bool SupplierExists(DbSession session, long supplierId)
        => session.QuerySingleOrDefault("SELECT id FROM suppliers WHERE id = @supplierId", new { supplierId }) != null;

    private static long InsertItem(DbSession session, long purchaseId, NewPurchaseItem item, long? batchId)
    {
        var id = session.Insert(
            "INSERT INTO purchase_items (purchase_id, product_id, batch_number, expiry_date, quantity, unit_type, pack_size,\n"
            + "  purchase_price, total, batch_id, item_discount, item_discount_is_percent, item_sale_tax, item_sale_tax_is_percent,\n"
            + "  item_income_tax, item_income_tax_is_percent)\n"
            + "VALUES (@purchaseId, @ProductId, @BatchNumber, @expiry, @quantity, @UnitType, @PackSize,\n"
            + "  @price, @total, @batchId, @discount, @discountIsPercent, @saleTax, @saleTaxIsPercent,\n"
            + "  @incomeTax, @incomeTaxIsPercent)",
            new
            {
                purchaseId, item.ProductId, item.BatchNumber,
                expiry = item.ExpiryDate.HasValue ? LegacyDates.ToDateOnly(item.ExpiryDate.Value) : null,
                quantity = item.Quantity.ToReal(), item.UnitType, item.PackSize, price = item.PurchasePrice.ToReal(), total = item.Total.ToReal(),
                batchId, discount = item.ItemDiscount.ToReal(), discountIsPercent = item.ItemDiscountIsPercent ? 1 : 0,
                saleTax = item.ItemSaleTax.ToReal(), saleTaxIsPercent = item.ItemSaleTaxIsPercent ? 1 : 0,
                incomeTax = item.ItemIncomeTax.ToReal(), incomeTaxIsPercent = item.ItemIncomeTaxIsPercent ? 1 : 0,
            });
        RowIdentity.For(session, "purchase_items", id);
        return id;
    }
}
