/*
 * Reads, posts, pays and cancels wholesale bills through the wholesale_sales and
 * wholesale_sale_items tables. Each instance method passes its work to the matching static
 * overload through AgroDatabase.Read, so a caller that already holds a DbSession can combine
 * several steps in one session. Posting takes a shared invoice number, writes the header,
 * optionally books the bank account, then deducts stock and records a movement for each line, and
 * finally moves the party balance and writes ledger rows. Payment and cancellation both start by
 * reading the bill header; cancellation also restores stock, removes bank entries and marks the
 * bill Deleted. A separate record carries the outcome of a checkout.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// Reads, posting, payments and cancellations of wholesale bills. Instance reads open their own
/// session; the static overloads and the <c>*Within</c> methods run inside an open
/// <see cref="DbSession"/>.
/// </summary>
public sealed class WholesaleSaleRepository
{
    /// <summary>
    /// Row cap used by both GetAll overloads when no limit is given; it is bound to the LIMIT
    /// parameter.
    /// </summary>
    public const int DefaultLimit = 100;

    /// <summary>
    /// Raised by <see cref="CancelWithin"/> when returns still point at the bill.
    /// </summary>
    public const string HasReturnsMessage =
        "This bill has returns recorded against it. Delete the returns first, or leave the bill as-is.";

    /// <summary>
    /// Used only by the instance wrappers, each of which runs its static counterpart inside Read.
    /// </summary>
    private readonly AgroDatabase _database;

    public WholesaleSaleRepository(AgroDatabase database) => _database = database;

    // ----------------------------------------------------------------- reads

    /// <summary>Live wholesale bills — not deleted — newest first, with item counts.</summary>
    public IReadOnlyList<Sale> GetAll(int limit = DefaultLimit,
        long? shopId = null, DateTime? from = null, DateTime? to = null, string? query = null) =>
        _database.Read(s => GetAll(s, limit, shopId, from, to, query));

    /// <summary>
    /// Builds a list of WHERE fragments from the filters that are set and joins them with AND into
    /// the outer query. Filters left null add no fragment, and their parameters are still bound as
    /// null.
    /// </summary>
    public static IReadOnlyList<Sale> GetAll(DbSession session, int limit = DefaultLimit,
        long? shopId = null, DateTime? from = null, DateTime? to = null, string? query = null)
    {
        // Deleted bills are always excluded, and this base clause means the joined WHERE is never
        // empty.
        var where = new List<string> { "w.status != 'Deleted'" };
        // The shop filter also requires a shop bill, treating a null party_type as shop, so a
        // supplier bill whose shop_id holds the same number is not returned.
        if (shopId is not null) where.Add("w.shop_id = @shopId AND COALESCE(w.party_type, 'shop') = 'shop'");
        // date() compares only the day part, so both bounds are inclusive: a bill at any time on
        // the 'to' day still matches.
        if (from is not null) where.Add("date(w.sale_date) >= date(@fromText)");
        if (to is not null) where.Add("date(w.sale_date) <= date(@toText)");
        string? pattern = null;
        // A blank query adds no filter. Otherwise the trimmed text is wrapped in % so it matches
        // anywhere in the invoice number or the shop name, and the LIKE expression comes from the
        // session's dialect.
        if (query is not null && !DartText.IsBlank(query))
        {
            where.Add($"({session.Dialect.Like("w.invoice_number", "@q")} OR {session.Dialect.Like("COALESCE(w.shop_name,'')", "@q")})");
            pattern = "%" + DartText.Trim(query) + "%";
        }

        // The shop columns are aliased as customer_* and is_wholesale is set to 1 so Sale.FromRow
        // can read a wholesale row as a Sale. item_count and item_qty come from correlated
        // subqueries, and a bill with no lines gets 0 for both. The id tiebreak keeps the order
        // fixed for bills with the same sale_date.
        const string outer =
@"SELECT w.*,
       w.shop_id AS customer_id, w.shop_name AS customer_name, w.shop_phone AS customer_phone,
       w.shop_address AS customer_address, 1 AS is_wholesale,
       (SELECT COUNT(*)              FROM wholesale_sale_items i
          WHERE i.wholesale_sale_id = w.id) AS item_count,
       (SELECT COALESCE(SUM(quantity), 0) FROM wholesale_sale_items i
          WHERE i.wholesale_sale_id = w.id) AS item_qty
FROM wholesale_sales w
WHERE " + "{0}\r\nORDER BY w.sale_date DESC, w.id DESC\r\nLIMIT @limit";

        // string.Format inserts only the fixed WHERE fragments; the user's text reaches the SQL
        // only through the @q parameter.
        return session.Query(string.Format(outer, string.Join(" AND ", where)), new
        {
            shopId,
            fromText = from is null ? null : LegacyDates.ToIso(from.Value),
            toText = to is null ? null : LegacyDates.ToIso(to.Value),
            q = pattern,
            limit,
        }).Select(r => Sale.FromRow(r)).ToList();
    }

    /// <summary>The wholesale bill's header and its lines.</summary>
    public Sale? GetById(long id) => _database.Read(s => GetById(s, id));

    /// <summary>
    /// Header-and-lines loading is handed to SaleRepository.
    /// </summary>
    public static Sale? GetById(DbSession session, long id) => SaleRepository.GetWholesaleById(session, id);

    /// <summary>What a day's wholesale trade amounted to.</summary>
    public WholesaleDailyStats GetDailyStats(DateTime day) => _database.Read(s => GetDailyStats(s, day));

    public static WholesaleDailyStats GetDailyStats(DbSession session, DateTime day)
    {
        // Reduced to date-only text so both queries match on the calendar day.
        var dayText = LegacyDates.ToDateOnly(day);

        // Aggregates without GROUP BY return one row even for an empty day, and COALESCE turns
        // that day into zero totals with a count of 0. That is why the result is dereferenced with
        // !.
        var bills = session.QuerySingleOrDefault(
            @"SELECT
  COALESCE(SUM(total), 0)        AS total,
  COALESCE(SUM(paid_amount), 0)  AS collected,
  COALESCE(SUM(balance), 0)      AS credit,
  COUNT(*)                       AS bills
FROM wholesale_sales
WHERE date(sale_date) = date(@d) AND status != 'Deleted'", new { d = dayText })!;

        // Returns are summed by their own return_date, separately from the bills, so a day's
        // figure can include returns against bills from earlier days.
        var returned = Dec.FromDbOrZero(session.Scalar(@"SELECT COALESCE(SUM(total), 0) AS returned
FROM wholesale_returns WHERE date(return_date) = date(@d)", new { d = dayText }));

        return new WholesaleDailyStats(
            bills.Dec("total"), bills.Dec("collected"), bills.Dec("credit"),
            bills.Long("bills"), returned);
    }

    /// <summary>
    /// What a shop's wholesale bill has been paid and returned for.
    /// </summary>
    public ReceiptBalances? GetReceiptBalances(long partyId, long billId) =>
        _database.Read(s => SaleRepository.GetShopReceiptBalances(s, partyId, billId));

    /// <summary>Receipt balances for a bill, read from its supplier or from its shop.</summary>
    public ReceiptBalances? ReceiptBalancesFor(Sale bill) => _database.Read(s => ReceiptBalancesFor(s, bill));

    /// <summary>
    /// Supplier bills are looked up by bill id alone. Shop bills need the shop id, which GetAll and
    /// FromRow expose as CustomerId, and the method returns null when it is absent.
    /// </summary>
    public static ReceiptBalances? ReceiptBalancesFor(DbSession session, Sale bill)
    {
        ArgumentNullException.ThrowIfNull(bill);

        if (bill.PartyType == "supplier")
            return SaleRepository.GetSupplierBillReceiptBalances(session, bill.Id);

        return bill.CustomerId is not { } shopId ? null
            : SaleRepository.GetShopReceiptBalances(session, shopId, bill.Id);
    }

    // ----------------------------------------------------------------- posting

    public static PostedWholesaleBill InsertWithin(
        DbSession session, WholesaleBillDraft bill, long userId)
    {
        ArgumentNullException.ThrowIfNull(bill);

        // Only the two literal party types are accepted, and the check runs before anything is
        // written.
        if (bill.PartyType is not ("shop" or "supplier"))
            throw new ArgumentException($"unknown party type: {bill.PartyType}", nameof(bill));

        // sentAt is the single write timestamp used for created_at, stock deductions, movements
        // and ledger rows.
        var clock = session.Database.Clock;
        var sentAt = LegacyDates.ToIso(clock.LocalNow);
        // The error text depends on IsSupplierBill, but the same code is raised for both party
        // types.
        var partyId = bill.PartyId
            ?? throw new DomainException("party_required",
                bill.IsSupplierBill ? "A wholesale bill needs a supplier." : "A wholesale bill needs a shop.", null);
        // The bill date defaults to now and is used for the bank booking and the ledger rows'
        // date.
        var saleDate = bill.SaleDate ?? clock.LocalNow;
        var saleDateText = LegacyDates.ToIso(saleDate);

        // number.Number is stored on the header and reused in the bank booking, movement notes and
        // ledger descriptions.
        var number = InvoiceNumbering.NextShared(session);

        // Every inserted bill gets status Completed, and decimal amounts are stored through
        // ToReal.
        var billId = session.Insert(
            @"INSERT INTO wholesale_sales (invoice_number, party_type, shop_id, shop_name, shop_phone, shop_address, sale_date,
  subtotal, discount, tax, total, paid_amount, balance, payment_mode, sale_type, notes, status, created_by, created_at)
VALUES (@number, @PartyType, @partyId, @PartyName, @PartyPhone, @PartyAddress, @saleDateText,
  @subtotal, @discount, @tax, @total, @paid, @balance, @PaymentMode, @SaleType, @Notes, @status, @userId, @now)",
            new
            {
                number = number.Number,
                bill.PartyType,
                partyId,
                bill.PartyName,
                bill.PartyPhone,
                bill.PartyAddress,
                saleDateText,
                subtotal = bill.Subtotal.ToReal(),
                discount = bill.Discount.ToReal(),
                tax = bill.Tax.ToReal(),
                total = bill.Total.ToReal(),
                paid = bill.PaidAmount.ToReal(),
                balance = bill.Balance.ToReal(),
                bill.PaymentMode,
                bill.SaleType,
                bill.Notes,
                status = "Completed",
                userId,
                now = sentAt,
            });
        var billSync = RowIdentity.For(session, "wholesale_sales", billId);

        // Bank-account booking for the amount paid with the bill.
        var accountPosting = AccountPosting.PostIfEnabled(session, bill.AccountId, bill.PaymentMode,
            bill.PaidAmount, "in", saleDate, "wholesale_sale", billId, number.Number, null, userId);

        var lines = new List<PostedLine>();
        foreach (var item in bill.Items)
        {
            // Deduction runs before the line is inserted so the line can store the batch chosen
            // and the allocation JSON. CancelWithin later reads that JSON to put stock back into
            // the same batches.
            var deducted = StockAllocator.Deduct(session, item.ProductId, item.ProductName, item.Quantity, item.BatchId, sentAt);

            var lineId = session.Insert(
                @"INSERT INTO wholesale_sale_items (wholesale_sale_id, product_id, product_name, batch_id, batch_number, pack_size,
  quantity, unit_type, sale_price, purchase_price, discount, total, loose_kg_per_bag, batch_allocations)
VALUES (@billId, @ProductId, @ProductName, @batchId, @batchNumber, @PackSize,
  @quantity, @UnitType, @salePrice, @purchasePrice, @discount, @total, @loose, @allocations)",
                new
                {
                    billId,
                    item.ProductId,
                    item.ProductName,
                    batchId = deducted.BatchId,
                    batchNumber = deducted.BatchNumber,
                    item.PackSize,
                    quantity = item.Quantity.ToReal(),
                    item.UnitType,
                    salePrice = item.SalePrice.ToReal(),
                    purchasePrice = item.PurchasePrice.ToReal(),
                    discount = item.Discount.ToReal(),
                    total = item.Total.ToReal(),
                    loose = item.LooseKgPerBag?.ToReal(),
                    allocations = deducted.AllocationsJson,
                });
            var lineSync = RowIdentity.For(session, "wholesale_sale_items", lineId);

            // Quantity is negated because stock goes out; NewTotal is the product's stock after
            // the deduction.
            var movement = StockMovements.Record(session, new NewStockMovement(
                item.ProductId,
                deducted.BatchId,
                "Wholesale",
                -item.Quantity,
                deducted.NewTotal,
                billId,
                "wholesale_sale",
                $"Wholesale: {number.Number}",
                userId,
                sentAt));

            lines.Add(new PostedLine(lineId, lineSync, item, deducted, movement));
        }

        // The party side of the posting.
        var settledNow = bill.PaidAmount > 0.009m;
        // Outstanding balance, never below zero.
        var remaining = bill.Balance > decimal.Zero ? bill.Balance : decimal.Zero;
        // When money was paid, the full total is charged and the payment posts separately. For
        // example, total 1000 and paid 400 charge 1000 and then post 400 back, leaving a net move
        // of 600. With nothing paid, only the balance is charged.
        var charged = settledNow ? bill.Total : remaining;
        var partyType = bill.IsSupplierBill ? "supplier" : "shop";
        var ledgerEntries = new List<WrittenLedgerRow>();

        // A shop's balance rises by the charge, while a supplier's moves the other way.
        var charge = PartyBalance.ApplyDelta(session, partyType, partyId,
            bill.IsSupplierBill ? -charged : charged, sentAt);
        // The last argument is paid minus total, which is negative when the bill is not fully
        // paid. For example, 400 - 1000 gives -600.
        ledgerEntries.Add(LedgerPosting.Insert(session, new LedgerRow(
            charge.Type, charge.Id, "Wholesale Sale", charge.Amount, charge.BalanceAfter,
            LedgerDescriptions.WholesaleBill(number.Number, bill.Total, bill.Balance, bill.PaidAmount - bill.Total),
            saleDateText, sentAt, billId, "wholesale_sale", userId)));

        if (settledNow)
        {
            // Money paid with the bill posts immediately.
            var money = PartyBalance.ApplyDelta(session, partyType, partyId,
                bill.IsSupplierBill ? bill.PaidAmount : -bill.PaidAmount, sentAt);
            ledgerEntries.Add(LedgerPosting.Insert(session, new LedgerRow(
                money.Type, money.Id, "Payment", money.Amount, money.BalanceAfter,
                LedgerDescriptions.PaidWithBill(number.Number, bill.PaymentMode),
                saleDateText, sentAt, billId, "wholesale_sale", userId)));
        }

        // The ledger key returned is the charge row's, not the payment's.
        return new PostedWholesaleBill(
            billId, billSync, number, sentAt, bill.PartyType, partyId, lines, ledgerEntries,
            new LedgerKey(charge.Type, charge.Id), accountPosting);
    }

    /// <summary>
    /// Records a payment against a wholesale bill, clamped to its balance, and posts the matching
    /// party balance move and ledger entry.
    /// </summary>
    public static WholesaleBillPayment? AddPaymentWithin(
        DbSession session, long billId, decimal amount,
        DateTime? paidOn = null, long? userId = null)
    {
        // Zero or negative amounts return null before anything is read or written.
        if (amount <= decimal.Zero) return null;

        var sent = session.Database.Clock.LocalNow;
        var sentAt = LegacyDates.ToIso(sent);
        // The ledger row is dated paidOn when given, while sentAt still stamps the write itself.
        var paidAtText = LegacyDates.ToIso(paidOn ?? sent);

        var header = session.QuerySingleOrDefault(
            @"SELECT * FROM wholesale_sales WHERE id = @billId", new { billId });
        if (header is null) return null;

        var partyId = header.Long("shop_id");
        var isSupplier = (header.Text("party_type") ?? "shop") == "supplier";
        var balance = header.Dec("balance");
        var paid = header.Dec("paid_amount");

        // The payment is clamped to the outstanding balance. For example, a balance of 300 and an
        // amount of 500 give a payment of 300, a new balance of 0 and paid_amount increased by
        // 300.
        var payment = amount > balance ? balance : amount;

        session.Execute(
            "UPDATE wholesale_sales SET balance = @balance, paid_amount = @paid WHERE id = @billId",
            new { balance = (balance - payment).ToReal(), paid = (paid + payment).ToReal(), billId });

        // Settling a shop's bill reduces what they owe; settling a supplier's bill reduces what you owe.
        var move = PartyBalance.ApplyDelta(session, isSupplier ? "supplier" : "shop",
            partyId, isSupplier ? payment : -payment, sentAt);

        // The ledger description names the bill by its invoice number, or an empty string when
        // none is stored.
        var entry = LedgerPosting.Insert(session, new LedgerRow(
            move.Type, move.Id, "Payment", move.Amount, move.BalanceAfter,
            LedgerDescriptions.WholesalePaymentAgainst(header.TextOrEmpty("invoice_number")),
            paidAtText, sentAt, billId, "wholesale_sale", userId));

        // Carries the clamped amount, which can be less than the amount requested.
        return new WholesaleBillPayment(billId, payment, entry, new LedgerKey(move.Type, move.Id));
    }

    /// <summary>
    /// Cancels a wholesale bill: restores stock, reverses the outstanding balance on the party's
    /// ledger, removes its bank entries and marks the bill deleted. Returns null when the bill is
    /// missing or already deleted.
    /// </summary>
    public static CancelledWholesaleBill? CancelWithin(DbSession session, long billId, long? userId)
    {
        var sentAt = LegacyDates.ToIso(session.Database.Clock.LocalNow);

        var header = session.QuerySingleOrDefault(
            @"SELECT * FROM wholesale_sales WHERE id = @billId", new { billId });
        // A bill that is already Deleted returns null, so cancelling twice changes nothing the
        // second time.
        if (header is null || header.Text("status") == "Deleted") return null;

        // Returns still referencing the bill would be orphaned: report, never silently abandon.
        if ((long)(session.Scalar("SELECT COUNT(*) as c FROM wholesale_returns WHERE sale_id = @billId", new { billId }) ?? 0L) > 0)
        {
            // The exception is thrown before any stock, ledger or bank change is made.
            throw new DomainException("bill_has_returns", HasReturnsMessage, null);
        }

        // shop_id holds the party id for supplier bills as well.
        var partyId = header.Long("shop_id");
        var partyType = header.Text("party_type") ?? "shop";
        var balance = header.Dec("balance");
        var invoice = header.TextOrEmpty("invoice_number");

        // Lines are read in id order, so restores and movements follow the order in which the
        // lines were inserted.
        var items = session.Query("SELECT * FROM wholesale_sale_items WHERE wholesale_sale_id = @billId ORDER BY id", new { billId })
            .Select(r => SaleItem.FromRow(r, "wholesale_sale_id")).ToList();

        var restored = new List<RestoredLine>();
        foreach (var item in items)
        {
            // Recorded allocations restore each batch's own stock; the single-batch fallback covers
            // bills without recorded allocations.
            IReadOnlyList<BatchAllocation> allocations;
            // Recorded allocations are used first. A line with no allocations but a batch restores
            // its whole quantity there; for example, 10 units with batch 7 become one allocation
            // of 10 to batch 7. A line with neither gets an empty list.
            if (item.BatchAllocations.Count > 0) allocations = item.BatchAllocations;
            else if (item.BatchId is { } legacyBatchId) allocations = new[] { new BatchAllocation(legacyBatchId, item.Quantity) };
            else allocations = Array.Empty<BatchAllocation>();

            // The two messages are handed to StockAllocator.Restore, which decides when either of
            // them is raised.
            var restore = StockAllocator.Restore(session, item.ProductId, allocations, item.Quantity,
                $"Cannot cancel this bill — {item.ProductName} has no batch record, so its stock " +
                $"cannot be restored. Adjust stock manually instead.",
                $"Cannot cancel this bill — the batch {item.ProductName} was sold from no " +
                $"longer exists. Record a return instead.",
                sentAt);

            // A positive quantity records stock coming back. The movement names item.BatchId even
            // when the stock was restored across several batches.
            var movement = StockMovements.Record(session, new NewStockMovement(
                item.ProductId,
                item.BatchId,
                "Wholesale Cancelled",
                item.Quantity,
                restore.NewTotal,
                billId,
                "wholesale_sale",
                $"Reversal: bill {invoice} cancelled",
                userId,
                sentAt));

            restored.Add(new RestoredLine(item.Id, item.ProductId, allocations, restore, movement));
        }

        // Only the outstanding balance is reversed, because money already paid was posted
        // separately. For example, total 1000 and paid 400 leave a net of 600, and the shop's
        // balance moves by -600 to undo it.
        var fromSupplier = partyType == "supplier";
        var move = PartyBalance.ApplyDelta(session, fromSupplier ? "supplier" : "shop",
            partyId, fromSupplier ? balance : -balance, sentAt);
        // The cancellation ledger row is dated at the moment of cancelling, not at the bill's sale
        // date.
        var entry = LedgerPosting.Insert(session, new LedgerRow(
            move.Type, move.Id, "Wholesale Cancelled", move.Amount, move.BalanceAfter,
            LedgerDescriptions.WholesaleCancelled(invoice), sentAt, sentAt, billId, "wholesale_sale", userId));

        // Bank entries are found by source type and bill id, matching the reference used when the
        // bill was posted.
        var removedEntries = AccountPosting.RemoveEntriesFor(session, "wholesale_sale", billId);

        // The row is kept and only flagged Deleted, which GetAll, GetDailyStats and a repeat
        // cancel all check.
        session.Execute(
            "UPDATE wholesale_sales SET status = @status WHERE id = @billId",
            new { status = "Deleted", billId });

        return new CancelledWholesaleBill(
            billId, invoice, partyType, partyId, restored, entry, new LedgerKey(move.Type, move.Id), removedEntries);
    }
}

/// <summary>
/// The outcome of a wholesale checkout: the decision, the bill if one was posted, the receipt
/// balances, and the cheque filed with the bill, if any.
/// </summary>
public sealed record WholesaleCheckoutResult(
    WholesaleDecision Decision,
    Sale? Bill,
    ReceiptBalances Receipt,
    QuavaRix.Domain.Cheques.ChequeFiled? Cheque = null)
{
    /// <summary>
    /// True exactly when a bill was posted, whatever the decision says.
    /// </summary>
    public bool Completed => Bill is not null;
}
