namespace QuavaRix.Domain.Sales;

using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Stock;

/// <summary>
/// Sales reads and the write pipeline. A sale row, the items it sold, the
/// stock they moved and the customer's khata are written in the caller's
/// session, so they commit together or not at all.
/// </summary>
public sealed class SaleRepository
{
    private readonly AgroDatabase _database;

    /// <summary>
    /// {CASHBACK} is replaced with a SQL expression before use, so this text is never valid SQL on
    /// its own. A bill with ledger rows reports its first Payment row and ignores paid_amount. When
    /// ledger rows exist but none is a Payment, it reports 0 rather than falling back.
    /// </summary>
    private const string PaidWithBillTemplate = """
        (CASE WHEN EXISTS (SELECT 1 FROM ledgers lx WHERE lx.reference_type = 'sale' AND lx.reference_id = sales.id)
              THEN COALESCE((SELECT ABS(l.amount) FROM ledgers l
                              WHERE l.reference_type = 'sale' AND l.reference_id = sales.id AND l.transaction_type = 'Payment'
                              ORDER BY l.id LIMIT 1), 0)
              ELSE COALESCE(paid_amount, 0) + {CASHBACK} END)
        """;

    public SaleRepository(AgroDatabase database) => _database = database;

    // ----- Reads (plain loading) ---------------------------------------

    public IReadOnlyList<Sale> GetAll(DateTime? from = default, DateTime? to = default,
        string? saleType = null, string? query = null,
        SaleScope scope = SaleScope.Retail) =>
        _database.Read(s => GetAll(s, from, to, saleType, query, scope));

    /// <summary>The bill-list read over a session that is already open.</summary>
    public static IReadOnlyList<Sale> GetAll(DbSession session,
        DateTime? from = default, DateTime? to = default,
        string? saleType = null, string? query = null,
        SaleScope scope = SaleScope.Retail)
    {
        // The user's text is wrapped as a contains-match. Any % or _ it holds still act as
        // wildcards.
        string? pattern = string.IsNullOrEmpty(query) ? null : "%" + query + "%";
        string? fromText = from is { } f ? LegacyDates.ToIso(f) : null;
        string? toText = to is { } t ? LegacyDates.ToIso(t) : null;
        var p = new { q = pattern, fromText, toText, saleType };
        var results = new List<Sale>();

        // Retail bills first.
        if (scope != SaleScope.Wholesale)
        {
            var dialect = session.Dialect;
            string where = "s.status != 'Deleted'" +
                (pattern is null ? string.Empty
                    : $" AND ({dialect.Like("s.invoice_number", "@q")} OR "
                    + $"{dialect.Like("COALESCE(s.customer_name,'')", "@q")} OR "
                    + $"EXISTS (SELECT 1 FROM sale_items si WHERE si.sale_id = s.id AND {dialect.Like("si.product_name", "@q")}))") +
                (fromText is null ? string.Empty : " AND s.sale_date >= @fromText") +
                (toText is null ? string.Empty : " AND s.sale_date <= @toText") +
                (saleType is null ? string.Empty : " AND s.sale_type = @saleType");

            // The account each bill was received on — one read for the whole
            // page, not one per row. A bill the ledger never touched has no
            // account, and the list shows no account.
            var labels = AccountLabels(session, "sale");
            results.AddRange(session.Query(
                """
                SELECT s.*, c.name as customer_name_ref,
                       (SELECT COUNT(*) FROM sale_items si WHERE si.sale_id = s.id) AS item_count,
                       (SELECT COALESCE(SUM(si.quantity), 0) FROM sale_items si WHERE si.sale_id = s.id) AS item_qty
                FROM sales s
                LEFT JOIN customers c ON s.customer_id = c.id
                WHERE 
                """ + where + " ORDER BY s.sale_date DESC, s.id DESC", p)
                .Select(r => WithAccount(Sale.FromRow(r), labels)));
        }

        // Wholesale bills are listed alongside retail ones when the scope
        // asks for them and the wholesale tables exist.
        var wholesale = new List<Sale>();
        // Wholesale tables may be absent. In that case a Wholesale or combined scope quietly
        // yields only what retail contributed.
        if (scope != SaleScope.Retail && session.TableExists("wholesale_sales"))
        {
            var dialect = session.Dialect;
            string where = "w.status != 'Deleted'" +
                (pattern is null ? string.Empty
                    : $" AND ({dialect.Like("w.invoice_number", "@q")} OR "
                    + $"{dialect.Like("COALESCE(w.shop_name,'')", "@q")} OR "
                    + $"EXISTS (SELECT 1 FROM wholesale_sale_items wi WHERE wi.wholesale_sale_id = w.id AND {dialect.Like("wi.product_name", "@q")}))") +
                (fromText is null ? string.Empty : " AND w.sale_date >= @fromText") +
                (toText is null ? string.Empty : " AND w.sale_date <= @toText") +
                (saleType is null ? string.Empty : " AND w.sale_type = @saleType");

            var labels = AccountLabels(session, "wholesale_sale");
            wholesale.AddRange(session.Query(
                """
                SELECT w.*,
                       w.shop_id      AS customer_id,
                       w.shop_name    AS customer_name,
                       1              AS is_wholesale,
                       (SELECT COUNT(*) FROM wholesale_sale_items wi WHERE wi.wholesale_sale_id = w.id) AS item_count,
                       (SELECT COALESCE(SUM(wi.quantity), 0) FROM wholesale_sale_items wi WHERE wi.wholesale_sale_id = w.id) AS item_qty
                FROM wholesale_sales w
                WHERE 
                """ + where + " ORDER BY w.sale_date DESC, w.id DESC", p)
                .Select(r => WithAccount(Sale.FromRow(r), labels)));
        }

        // A bill without a date sorts as if dated now, so it opens the list.
        // Both lists are sorted together, so retail and wholesale rows
        // interleave instead of being two halves stitched end to end.
        var now = session.Database.Clock.LocalNow;
        // Each query is already ordered, but merging needs this second sort on date and then id.
        return results.Concat(wholesale)
                      .OrderByDescending(x => x.SaleDateValue ?? now)
                      .ThenByDescending(x => x.Id)
                      .ToList();
    }

    /// <summary>
    /// The account each of a page's bills was received on, keyed by the bill's
    /// id — <paramref name="sourceType"/> is the source type the bank entry was
    /// written with. A bill with more than one entry shows the first.
    /// </summary>
    private static Dictionary<long, string> AccountLabels(DbSession session, string sourceType)
    {
        var labels = new Dictionary<long, string>();
        foreach (var row in session.Query(
            "SELECT bt.source_id AS source_id, " +
            BankAccount.ShortLabelSql("ba.bank_name", "ba.account_number") + " AS account_label\n" +
            "  FROM bank_transactions bt\n" +
            "  JOIN bank_accounts ba ON ba.id = bt.account_id\n" +
            " WHERE bt.source_type = @sourceType AND bt.source_id IS NOT NULL\n" +
            " ORDER BY bt.id",
            new { sourceType }))
        {
            // TryAdd keeps the first entry per bill. Because the rows are ordered by bt.id, the
            // earliest bank entry wins, which matches the LIMIT 1 used in GetById.
            labels.TryAdd(row.Long("source_id"), row.Text("account_label"));
        }
        return labels;
    }

    private static Sale WithAccount(Sale sale, Dictionary<long, string> labels) =>
        labels.TryGetValue(sale.Id, out var account) ? sale with { AccountLabel = account } : sale;

    /// <summary>
    /// Every bill in a range with its lines already attached, for the pages that
    /// read both together. Lines are loaded with one query per table rather than
    /// one per bill.
    /// </summary>
    public IReadOnlyList<Sale> GetAllWithItems(DateTime? from = default, DateTime? to = default,
        string? saleType = null, string? query = null,
        SaleScope scope = SaleScope.Retail) =>
        _database.Read(s =>
        {
            var sales = GetAll(s, from, to, saleType, query, scope);
            // Returning early skips the items queries, which would otherwise run with an empty IN
            // () list.
            if (sales.Count == 0) return sales;

            var retail = sales.Where(x => !x.IsWholesale).Select(x => x.Id).ToList();
            var bulk = sales.Where(x => x.IsWholesale).Select(x => x.Id).ToList();

            var bySale = retail.Count == 0
                ? new Dictionary<long, IReadOnlyList<SaleItem>>()
                : s.Query("SELECT * FROM sale_items WHERE sale_id IN (" + string.Join(',', retail) + ") ORDER BY id")
                   .Select(r => SaleItem.FromRow(r, "sale_id"))
                   .GroupBy(i => i.SaleId).ToDictionary(g => g.Key, g => (IReadOnlyList<SaleItem>)g.ToList());

            var byBill = new Dictionary<long, IReadOnlyList<SaleItem>>();
            var phones = new Dictionary<long, string>();
            if (bulk.Count > 0)
            {
                var ids = string.Join(',', bulk);
                byBill = s.Query("SELECT * FROM wholesale_sale_items WHERE wholesale_sale_id IN (" + ids + ") ORDER BY id")
                          .Select(r => SaleItem.FromRow(r, "wholesale_sale_id"))
                          .GroupBy(i => i.SaleId).ToDictionary(g => g.Key, g => (IReadOnlyList<SaleItem>)g.ToList());
                // The bill header is where the shop's phone lives.
                phones = s.Query("SELECT id, shop_phone FROM wholesale_sales WHERE id IN (" + ids + ")")
                          .ToDictionary(r => r.Long("id"), r => r.Text("shop_phone"));
            }

            return sales.Select(x => x.IsWholesale ? x with {
                    Items = byBill.TryGetValue(x.Id, out var billItems) ? billItems : Array.Empty<SaleItem>(),
                    CustomerPhone = phones.GetValueOrDefault(x.Id),
                } : x with {
                    Items = bySale.TryGetValue(x.Id, out var saleItems) ? saleItems : Array.Empty<SaleItem>(),
                })
                .ToList();
        });

    public Sale? GetById(long id) => _database.Read(s => GetById(s, id));

    public static Sale? GetById(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault(
            "SELECT s.*,\n" +
            "       (SELECT " + BankAccount.ShortLabelSql("ba.bank_name", "ba.account_number") + "\n" +
            "          FROM bank_transactions bt\n" +
            "          JOIN bank_accounts ba ON ba.id = bt.account_id\n" +
            "         WHERE bt.source_type = @sourceType AND bt.source_id = s.id\n" +
            "         ORDER BY bt.id\n" +
            "         LIMIT 1) AS account_label\n" +
            "FROM sales s WHERE s.id = @id", new { id, sourceType = "sale" });
        if (row is null) return null;
        var items = session.Query("SELECT * FROM sale_items WHERE sale_id = @id ORDER BY id", new { id })
            .Select(r => SaleItem.FromRow(r, "sale_id")).ToList();
        return Sale.FromRow(row, items);
    }

    public Sale? GetByInvoice(string invoice) => _database.Read(s =>
    {
        // Any id that does not come back as a long, including no row at all, is treated as not
        // found.
        if (s.Scalar("SELECT id FROM sales WHERE invoice_number = @invoice", new { invoice }) is not long id)
            return null;
        return GetById(s, id);
    });

    /// <summary>
    /// A wholesale bill read as a sale, with the shop's details in the
    /// customer columns, so the receipt and the edit flow read it like any
    /// other bill.
    /// </summary>
    public static Sale? GetWholesaleById(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault(
            "SELECT s.*,\n" +
            "       s.shop_id AS customer_id, s.shop_name AS customer_name, s.shop_phone AS customer_phone,\n" +
            "       s.shop_address AS customer_address, 1 AS is_wholesale,\n" +
            "       (SELECT " + BankAccount.ShortLabelSql("ba.bank_name", "ba.account_number") + "\n" +
            "          FROM bank_transactions bt\n" +
            "          JOIN bank_accounts ba ON ba.id = bt.account_id\n" +
            "         WHERE bt.source_type = 'wholesale_sale' AND bt.source_id = s.id\n" +
            "         ORDER BY bt.id\n" +
            "         LIMIT 1) AS account_label\n" +
            "FROM wholesale_sales s WHERE s.id = @id", new { id });
        if (row is null) return null;
        var items = session.Query("SELECT * FROM wholesale_sale_items WHERE wholesale_sale_id = @id ORDER BY id", new { id })
            .Select(r => SaleItem.FromRow(r, "wholesale_sale_id")).ToList();
        return Sale.FromRow(row, items);
    }

    public DailySaleStats GetDailyStats(DateOnly date) => _database.Read(s => GetDailyStats(s, date));

    /// <summary>
    /// What each retail bill paid on its own day, net of the cash handed back
    /// on its returns.
    /// </summary>
    private static string PaidOnItsDay(DbSession session) =>
        ReturnedCash.PaidOnItsDay(session, ReturnBook.Retail, "sales");

    public static DailySaleStats GetDailyStats(DbSession session, DateOnly date) =>
        Stats(session, "DATE(sale_date) = @dateStr", "DATE(return_date) = @dateStr",
              new { dateStr = LegacyDates.ToDateOnly(date) });

    /// <summary>
    /// The same totals over a span of days, endpoints included. Sale figures
    /// are read from retail bills only.
    /// </summary>
    public static DailySaleStats GetRangeStats(DbSession session, DateTime from, DateTime to) =>
        Stats(session, "sale_date >= @fromStr AND sale_date <= @toStr",
              "return_date >= @fromStr AND return_date <= @toStr",
              new { fromStr = LegacyDates.ToIso(from), toStr = LegacyDates.ToIso(to) });

    private static DailySaleStats Stats(DbSession session, string saleWhere, string returnWhere, object args)
    {
        // The branch filter applies to the sales query and to each of the
        // two return tables read below.
        var scope = BranchContext.Of(session);

        // One aggregation for the sale figures and a second for the returns
        // of both books.
        string branch = scope.IsAll ? string.Empty : " WHERE " + scope.Predicate("id");
        // What a bill paid when it was saved: its ledger Payment row when the
        // ledger has rows for it, else its recorded amount plus cash returned.
        string paidWithBill = PaidWithBillTemplate.Replace(
            "{CASHBACK}", ReturnedCash.Of(session, ReturnBook.Retail, "sales"), StringComparison.Ordinal);
        string paidOnItsDay = PaidOnItsDay(session);
        var row = session.QuerySingleOrDefault(
            $"""
            SELECT
              COUNT(*) as total_invoices,
              COALESCE(SUM(total), 0) as total_sales,
              COALESCE(SUM(CASE WHEN (payment_mode IS NULL OR payment_mode = ''
                                      OR payment_mode = 'Cash')
                                THEN CASE WHEN EXISTS (
                                            SELECT 1 FROM ledgers lx
                                             WHERE lx.reference_type = 'sale'
                                               AND lx.reference_id = sales.id)
                                          THEN COALESCE((
                                            SELECT ABS(l.amount) FROM ledgers l
                                             WHERE l.reference_type = 'sale'
                                               AND l.reference_id = sales.id
                                               AND l.transaction_type = 'Payment'
                                             ORDER BY l.id
                                             LIMIT 1), 0)
                                          ELSE {paidOnItsDay} END
                                ELSE 0 END), 0) as cash_sales,
              COALESCE(SUM(CASE WHEN sale_type IN ('Credit','Partial','Wholesale') AND total - {paidWithBill} > 0
                                THEN total - {paidWithBill} ELSE 0 END), 0) as credit_sales,
              COALESCE(SUM(CASE WHEN COALESCE(payment_mode, '') != 'Advance'
                                THEN CASE WHEN EXISTS (
                                            SELECT 1 FROM ledgers lx
                                             WHERE lx.reference_type = 'sale'
                                               AND lx.reference_id = sales.id)
                                          THEN COALESCE((
                                            SELECT ABS(l.amount) FROM ledgers l
                                             WHERE l.reference_type = 'sale'
                                               AND l.reference_id = sales.id
                                               AND l.transaction_type = 'Payment'
                                             ORDER BY l.id
                                             LIMIT 1), 0)
                                          ELSE {paidOnItsDay} END
                                ELSE 0 END), 0) as total_paid,
              COALESCE(SUM(balance), 0) as total_pending
            FROM sales
            WHERE {saleWhere} AND status = 'Completed'{scope.Filter("id")}
            """,
            args);
        // Returns from both books are summed, even though the sale figures above come from retail
        // bills only.
        decimal returned = Dec.FromDbOrZero(session.Scalar(
            $"""
            SELECT COALESCE(SUM(total), 0) as returned FROM (
              SELECT total, return_date FROM sale_returns{branch}
              UNION ALL
              SELECT total, return_date FROM wholesale_returns{branch}
            ) WHERE {returnWhere}
            """,
            args));
        return new DailySaleStats(row.Long("total_invoices"), row.Dec("total_sales"), row.Dec("cash_sales"),
                              row.Dec("credit_sales"), row.Dec("total_paid"), row.Dec("total_pending"), returned);
    }

    public IReadOnlyList<(string Month, decimal Total)> GetMonthlySales(int year) => _database.Read(s =>
        s.Query("SELECT strftime('%m', sale_date) as month,\n" +
                "       COALESCE(SUM(total), 0) as total\n" +
                "FROM sales\n" +
                "WHERE strftime('%Y', sale_date) = @year AND status = 'Completed'" +
                BranchContext.Of(s).Filter("id") + "\n" +
                "GROUP BY month\n" +
                "ORDER BY month NULLS FIRST",
                new { year = year.ToString(CultureInfo.InvariantCulture) })
              .Select(r => (r.TextOrEmpty("month"), r.Dec("total"))).ToList());

    /// <summary>
    /// The two figures the receipt prints for a bill: the customer's balance
    /// before it and after it.
    ///
    /// The ledger already holds both — saving a bill writes a Sale row and,
    /// when something was paid, a Payment row, each carrying its own
    /// balance_after. So the receipt reads those running balances rather than
    /// computing a copy of the arithmetic. Bills without ledger rows print
    /// nothing.
    /// </summary>
    public ReceiptBalances? GetReceiptBalances(long customerId, long saleId) =>
        _database.Read(s => GetReceiptBalances(s, customerId, saleId));

    public static ReceiptBalances? GetReceiptBalances(DbSession session, long customerId, long saleId) =>
        FromBillRows(session.Query(
            "SELECT amount, balance_after FROM ledgers WHERE entity_type = 'customer' " +
            "AND entity_id = @customerId AND reference_type = 'sale' AND reference_id = @saleId " +
            "ORDER BY id", new { customerId, saleId }));

    /// <summary>
    /// The two receipt figures out of one bill's own ledger rows: the balance
    /// before the first row, and that balance plus every row's amount.
    /// </summary>
    private static ReceiptBalances? FromBillRows(IReadOnlyList<DbRow> rows)
    {
        if (rows.Count == 0) return null;
        // The bill's first ledger row carries the balance before the bill: its balance_after less
        // its own amount. For a Sale row of 500 landing at 1,200, the balance before is 700; with
        // a Payment of -300 after it, the receipt prints 700 and then 900.
        decimal level = rows[0].Dec("balance_after") - rows[0].Dec("amount");
        return new ReceiptBalances(level, level + rows.Sum(r => r.Dec("amount")), false);
    }

    /// <summary>
    /// The receipt figures of a wholesale bill posted to a supplier's or a
    /// shop's account; ForSupplier tells which book the first row belongs to.
    /// </summary>
    public static ReceiptBalances? GetSupplierBillReceiptBalances(DbSession session, long wholesaleSaleId)
    {
        var rows = session.Query(
            "SELECT entity_type, amount, balance_after FROM ledgers WHERE entity_type IN (@supplier, @shop) " +
            "AND reference_type = @refType AND reference_id = @wholesaleSaleId ORDER BY id",
            new { supplier = "supplier", shop = "shop", refType = "wholesale_sale", wholesaleSaleId });
        ReceiptBalances? figures = FromBillRows(rows);
        // rows cannot be empty here, because FromBillRows returned null for an empty list.
        return figures is null ? null : figures with { ForSupplier = rows[0].Text("entity_type") == "supplier" };
    }

    /// <summary>
    /// The receipt figures of a wholesale bill from its own ledger rows on
    /// the shop's account.
    /// </summary>
    public static ReceiptBalances? GetShopReceiptBalances(DbSession session, long shopId, long wholesaleSaleId) =>
        FromBillRows(session.Query(
            "SELECT amount, balance_after FROM ledgers WHERE entity_type = @type " +
            "AND entity_id = @shopId AND reference_type = @refType AND reference_id = @wholesaleSaleId ORDER BY id",
            new { type = "shop", shopId, refType = "wholesale_sale", wholesaleSaleId }));

    // ----- Writes (sales & transactions) -------------------------------

    /// <summary>
    /// Saves a bill — header, lines, stock, the bank entry and the customer's
    /// khata — within the caller's session, and returns what it wrote.
    /// </summary>
    public static PostedSale InsertWithin(DbSession session, SaleDraft sale, long userId)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // The time is read once: the rows below are all stamped with it.
        IClock clock = session.Database.Clock;
        // Stamping every row with one time keeps the header, lines, movements and ledger rows
        // consistent with each other.
        string now = LegacyDates.ToIso(clock.LocalNow);
        // A draft without a date is dated at the moment it is saved.
        DateTime saleDt = sale.SaleDate ?? clock.LocalNow;

        // The next retail invoice number comes from the one shared sequence.
        var invoice = InvoiceNumbering.NextRetail(session);
        long saleId = session.Insert(
            @"INSERT INTO sales (invoice_number, customer_id, customer_name, customer_phone, customer_address, sale_date, subtotal,
  discount, tax, total, paid_amount, balance, payment_mode, sale_type, notes, status, is_printed, created_by, created_at)
VALUES (@number, @CustomerId, @CustomerName, @CustomerPhone, @CustomerAddress, @saleDate, @subtotal,
  @discount, @tax, @total, @paid, @balance, @PaymentMode, @SaleType, @Notes, @status, 0, @userId, @now)",
            new { number = invoice.Number, sale.CustomerId, sale.CustomerName, sale.CustomerPhone, sale.CustomerAddress,
                  saleDate = LegacyDates.ToIso(saleDt), subtotal = Dec.ToReal(sale.Subtotal),
                  discount = Dec.ToReal(sale.Discount), tax = Dec.ToReal(sale.Tax), total = Dec.ToReal(sale.Total),
                  paid = Dec.ToReal(sale.PaidAmount), balance = Dec.ToReal(sale.Balance), sale.PaymentMode, sale.SaleType,
                  sale.Notes, status = "Completed", userId, now });

        // The stable identity of the new row.
        string saleRow = RowIdentity.For(session, "sales", saleId);

        // The bank half of the bill — an incoming entry on the account the
        // cash went to, posted only when something was both paid and aimed
        // at an account.
        BankPosting entry = AccountPosting.PostIfEnabled(session, sale.AccountId, sale.PaymentMode, sale.PaidAmount,
            "in", saleDt,
            "sale", saleId, invoice.Number, null, userId);

        var lines = new List<PostedLine>();
        foreach (var line in sale.Items)
        {
            // Deduct picks the batches the stock comes from, and its result feeds both the line's
            // batch columns and the movement.
            Deduction deduction =
                StockAllocator.Deduct(session, line.ProductId, line.ProductName, line.Quantity, line.BatchId, now);

            // product_name is kept on the line as the display snapshot.
            long itemId = session.Insert(
                @"INSERT INTO sale_items (sale_id, product_id, product_name, quantity, unit_type, sale_price, purchase_price, discount, total,
  batch_id, batch_number, pack_size, loose_kg_per_bag, batch_allocations)
VALUES (@saleId, @ProductId, @ProductName, @quantity, @UnitType, @salePrice, @purchasePrice, @discount, @total,
  @batchId, @batchNumber, @PackSize, @loose, @allocations)",
                new { saleId, line.ProductId, line.ProductName, quantity = Dec.ToReal(line.Quantity), line.UnitType,
                      salePrice = Dec.ToReal(line.SalePrice), purchasePrice = Dec.ToReal(line.PurchasePrice),
                      discount = Dec.ToReal(line.Discount), total = Dec.ToReal(line.Total),
                      batchId = deduction.BatchId, batchNumber = deduction.BatchNumber,
                      line.PackSize, loose = line.LooseKgPerBag is { } per ? Dec.ToReal(per) : (double?)null,
                      allocations = deduction.AllocationsJson });

            // The line's own identity, and the stock movement it caused.
            string itemRow = RowIdentity.For(session, "sale_items", itemId);
            var movement = StockMovements.Record(session,
                new NewStockMovement(line.ProductId, deduction.BatchId, "Sale", -line.Quantity, deduction.NewTotal,
                    saleId, "sale", deduction.BatchNumber is null ? null : "Batch: " + deduction.BatchNumber, userId, now));
            lines.Add(new PostedLine(itemId, itemRow, line, deduction, movement));
        }

        // Khata: the outstanding part of the bill — or the advance it keeps,
        // as a negative amount — moves the customer's balance, and the bill
        // is posted to the customer's ledger, referencing the sale.
        var ledgerRows  = new List<WrittenLedgerRow>();
        string? saleDay = LedgerPosting.DatedOn(session, saleDt);
        // A customer id that no longer resolves to a customer skips the khata entirely, so no
        // ledger rows are written.
        if (sale.CustomerId is { } customerId &&
            CustomerRepository.GetById(session, customerId) is not null)
        {
            decimal prior = PartyBalance.BalanceFor(session, "customer", customerId);
            // A positive balance is debt the bill adds. Otherwise the kept advance goes in as a
            // negative amount, which lowers what the customer owes.
            decimal recorded = sale.Balance > 0
                ? sale.Balance
                : -Sale.AdvanceKept(sale.Total, sale.PaidAmount);
            decimal balanceAfter = prior + recorded;

            // The cached balance moves only when the bill changed it.
            if (recorded != 0)
                PartyBalance.WriteBalance(session, "customer", customerId, balanceAfter, now);

            // A sale a customer pays straight away is recorded as a sale
            // with a payment offsetting it — two posted rows. A sale whose
            // amount paid is absent or negligible posts the sale alone.
            const decimal negligible = 0.009m;
            // Amounts at or below 0.009 count as unpaid, so rounding dust does not produce a
            // Payment row.
            bool paid = sale.PaidAmount > negligible;

            var noteItems = sale.Items.Select(i => new SaleNoteItem(i.ProductName, i.DisplayQuantity, i.UnitType));
            ledgerRows.Add(LedgerPosting.Insert(session, new LedgerRow(
                EntityType: "customer",
                EntityId: customerId,
                TransactionType: "Sale",
                Amount: paid ? sale.Total : sale.Balance,
                BalanceAfter: paid ? prior + sale.Total : balanceAfter,
                Description: LedgerDescriptions.SaleInvoice(
                    invoice.Number, noteItems, sale.Balance, sale.Notes,
                    Sale.AdvanceKept(sale.Total, sale.PaidAmount)),
                TransactionDate: saleDay,
                CreatedAt: now, ReferenceType: "sale",
                ReferenceId: saleId, CreatedBy: userId)));

            if (paid)
                ledgerRows.Add(LedgerPosting.Insert(session, new LedgerRow(
                    EntityType: "customer",
                    EntityId: customerId,
                    TransactionType: "Payment",
                    Amount: -sale.PaidAmount,
                    BalanceAfter: balanceAfter,
                    Description: LedgerDescriptions.PaidWithBill(invoice.Number, sale.PaymentMode),
                    TransactionDate: saleDay,
                    CreatedAt: now, ReferenceType: "sale",
                    ReferenceId: saleId, CreatedBy: userId)));
        }

        return new PostedSale(saleId, saleRow, invoice, now, lines, ledgerRows, entry, sale.CustomerId);
    }

    /// <summary>
    /// Whether the advance a bill kept reached the customer's khata: its Sale
    /// and Payment ledger rows both exist and agree with each other.
    /// </summary>
    public static bool AdvanceReachedKhata(DbSession session, long customerId, long saleId)
    {
        var rows = session.Query(
            "SELECT transaction_type, amount, balance_after FROM ledgers WHERE entity_type = 'customer' " +
            "AND entity_id = @customerId AND reference_type = 'sale' AND reference_id = @saleId ORDER BY id",
            new { customerId, saleId });
        DbRow? sale = rows.FirstOrDefault(r => r.Text("transaction_type") == "Sale");
        DbRow? payment = rows.FirstOrDefault(r => r.Text("transaction_type") == "Payment");
        // The two rows agree when the Payment's balance_after equals the Sale's balance_after plus
        // the Payment's amount, within under a cent. For example, 1,200 plus -1,350 gives -150.
        return sale is not null && payment is not null
            && Math.Abs(payment.Dec("balance_after") - (sale.Dec("balance_after") + payment.Dec("amount"))) < 0.009m;
    }

    /// <summary>
    /// Reverses a bill's stock, khata, lifting and bank effects within the
    /// caller's session and marks it Deleted; null when there is no such live
    /// bill. A bill with returns recorded against it is refused.
    /// </summary>
    public static DeletedSale? DeleteWithin(DbSession session, long saleId, long? userId)
    {
        string now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        Sale? sale = GetById(session, saleId);
        // Deleting an already deleted bill returns null, so calling it twice makes no second
        // reversal.
        if (sale is null || sale.Status == "Deleted") return null;
        // Returns already moved stock and money against this bill, so reversing it as well would
        // undo those twice.
        if ((long)(session.Scalar("SELECT COUNT(*) as c FROM sale_returns WHERE sale_id = @saleId", new { saleId }) ?? 0L) > 0)
            throw new DomainException("sale_has_returns",
                "This sale has returns recorded against it. Delete the returns first, or leave the sale as-is.", null);

        var restored = new List<RestoredLine>();
        foreach (SaleItem line in sale.Items)
        {
            // The stock goes back to the batches the line was cut from: its
            // recorded allocations, else its single batch, else none.
            IReadOnlyList<BatchAllocation> parts = line.BatchAllocations.Count > 0
                ? line.BatchAllocations
                : line.BatchId is { } head ? new[] { new BatchAllocation(head, line.Quantity) } : Array.Empty<BatchAllocation>();
            Restoration restoration = StockAllocator.Restore(session, line.ProductId, parts, line.Quantity,
                $"Cannot delete this sale — {line.ProductName} has no batch record, so its stock cannot be " +
                "restored. Adjust stock manually instead.",
                $"Cannot delete this sale — the batch {line.ProductName} was sold from no longer exists. " +
                "Record a customer return instead.", now);

            // The stock comes back as a 'Sale Deleted' movement.
            var movement = StockMovements.Record(session, new NewStockMovement(line.ProductId,
                line.BatchId, "Sale Deleted", line.Quantity, restoration.NewTotal,
                saleId, "sale", $"Reversal: Sale {sale.InvoiceNumber} deleted",
                userId, now));
            restored.Add(new RestoredLine(line.Id, line.ProductId, parts, restoration, movement));
        }

        // The khata reverses too: only what the sale added to the balance
        // comes back off, so money collected in between still stands.
        WrittenLedgerRow? reversalRow = null;
        if (sale.CustomerId is { } customerId &&
            CustomerRepository.GetById(session, customerId) is not null)
        {
            decimal prior = PartyBalance.BalanceFor(session, "customer", customerId);
            // Undoing the bill undoes what the bill did to the balance:
            // .Balance when it added debt, the kept amount's negation
            // when it carried an advance that reached the khata.
            decimal kept = Sale.AdvanceKept(sale.Total, sale.PaidAmount);
            // The reversal takes off what InsertWithin added. A bill that left 400 owing adds 400,
            // so 400 comes off. A bill that kept an advance of 150 recorded -150, so 150 goes back
            // on, but only when its ledger rows show the advance was posted. Otherwise nothing
            // moves.
            decimal delta = sale.Balance > 0 ? sale.Balance
                : kept > 0 && AdvanceReachedKhata(session, customerId, saleId) ? -kept : 0m;
            // Subtracting from the current balance rather than going back to the balance before
            // the bill keeps any payments taken since the sale. For example, 900 now less a delta
            // of 400 gives 500.
            decimal balanceAfter = prior - delta;
            if (delta != 0)
                PartyBalance.WriteBalance(session, "customer", customerId, balanceAfter, now);
            // The reversal row is written even when delta is 0, so the khata always shows the
            // deletion.
            reversalRow = LedgerPosting.Insert(session, new LedgerRow(
                EntityType: "customer",
                EntityId: customerId,
                TransactionType: "Sale Deleted",
                Amount: -delta,
                BalanceAfter: balanceAfter,
                Description: LedgerDescriptions.SaleDeleted(sale.InvoiceNumber),
                TransactionDate: now,
                CreatedAt: now,
                ReferenceType: "sale",
                ReferenceId: saleId,
                CreatedBy: userId));
        }

        // Lifting work charged for this bill is reversed with it.
        LiftingReversed lifting = BookingRepository.ReverseLiftingOf(session, sale, userId, now);

        // The bank entries the bill posted are removed.
        IReadOnlyList<BankEntrySnapshot> accountReversal =
            AccountPosting.RemoveEntriesFor(session, "sale", saleId);

        // A counter promise recorded against this bill is withdrawn with it.
        long? promise = sale.CustomerId is { } owner
            ? RecoveryPromiseRepository.WithdrawCounterPromise(session, owner, sale.InvoiceNumber)
            : null;

        // The status is flipped last. Any exception thrown by the steps above leaves the bill live
        // within the caller's session.
        session.Execute("UPDATE sales SET status = @status WHERE id = @saleId",
            new { status = "Deleted", saleId });
        return new DeletedSale(saleId, sale.InvoiceNumber, restored, reversalRow, sale.CustomerId, lifting, accountReversal, promise);
    }
}
