using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Returns;

namespace QuavaRix.Domain.DayBook;

/// <summary>The POS day book.</summary>
/// <remarks>
/// Every evening the cash in the drawer is counted and compared with what
/// should be there: <c>counted − (opening + cash sales + cash recovery −
/// cash expenses − cash purchases)</c>.
/// <para>
/// A day with no stored row has no opening on record; its opening is carried
/// forward from the last counted day instead of raising an error.
/// </para>
/// <para>
/// The expected drawer figure is built from:
/// </para>
/// <list type="number">
///   <item>
///     Retail sales — <c>payment_mode = Cash</c> adds, everything else doesn't.
///   </item>
///   <item>
///     Wholesale sales — same rule.
///   </item>
///   <item>
///     Recovery receipts, split by mode: cash adds to the gap, bank doesn't.
///   </item>
///   <item>
///     Credit never touches the drawer: the part paid up-front is already in the
///     sales total above; the remainder is money customers still owe.
///   </item>
///   <item>
///     Expenses paid in cash.
///   </item>
///   <item>Purchases and supplier payments paid in cash.</item>
///   <item>Payments made to linked shops.</item>
/// </list>
/// </remarks>
public sealed class DayBookRepository
{
    private readonly AgroDatabase database;

    public const string Table = "day_book";

    public DayBookRepository(AgroDatabase database) => this.database = database;

    /// <summary>The one custom note for a day overview's bank posting.</summary>
    public static string DepositNote(string dayKey) => "Cash banked on " + dayKey;

    /// <summary>
    /// Zero-padded year, month and day, so keys sort and compare as strings in date order.
    /// </summary>
    public static string DayKey(DateOnly day) => $"{day.Year:0000}-{day.Month:00}-{day.Day:00}";

    /// <summary>The book's row for a day, or <see langword="null"/> if that day was never opened or closed.</summary>
    public static DayBookRow? Row(DbSession session, string dayKey)
    {
        // The scope is resolved from the day key itself, so different days can fall under
        // different drawer scopes.
        var stored = StoredRow(session, dayKey, DrawerScope.For(session, dayKey));
        return stored is null ? null : DayBookRow.FromRow(stored!);
    }

    /// <summary>A day's stored row, in this drawer's own books while they are kept apart.</summary>
    private static DbRow? StoredRow(DbSession session, string key, DrawerScope? scope)
    {
        // A scope already kept in the day book is treated as none, so the query reads every row
        // for the date.
        scope = Store(scope);
        // Per-counter books live outside day_book. Only the shared or unscoped case reads day_book
        // directly, and then only the first matching row.
        return scope is null || !scope.KeptPerCounter
            ? session.QuerySingleOrDefault(
                "SELECT * FROM day_book WHERE book_date = @key"
                    + Drawer(scope) + " LIMIT 1",
                new { key, drawer = scope?.Name })
            : DrawerDays.Stored(session, key, scope);
    }

    /// <summary>The scope a day's stored books are kept under; none when the scope is already in the day book.</summary>
    internal static DrawerScope? Store(DrawerScope? scope) =>
        scope is { InDayBook: true } ? null : scope;

    /// <summary>Which drawer this day's money belongs to — only when its desks are kept apart.</summary>
    internal static string? DrawerLabel(DbSession session, string key) =>
        Store(DrawerScope.For(session, key))?.Name;

    private static string Drawer(DrawerScope? scope) =>
        scope is null ? string.Empty : " AND counter_name = @drawer";

    // ---- Read ------------------------------------------------------------

    /// <summary>
    /// A day's complete posting for the drawer scope in force for that day.
    /// </summary>
    public static DayBookDay ForDate(DbSession session, DateOnly day)
    {
        var key = DayKey(day);
        return Build(session, day, key, DrawerScope.For(session, key));
    }

    /// <summary>The whole shop's day — every counter's books, no drawer scope.</summary>
    public static DayBookDay ShopDay(DbSession session, DateOnly day) =>
        Build(session, day, DayKey(day), scope: null);

    internal static DayBookDay Build(
        DbSession session, DateOnly day, string key, DrawerScope? scope)
    {
        var stored = StoredRow(session, key, scope);
        // A stored row's opening wins even when it is zero. Only a day with no row at all falls
        // back to the last counted day.
        var opening = stored is not null ? stored!.Dec("opening_cash") : CarriedForward(session, key, scope);
        var totals = Totals(session, key, scope);

        return new DayBookDay(
            Date: day,
            OpeningCash: opening,
            CashSales: totals.CashSales,
            CashRecovery: totals.CashRecovery,
            BankedSales: totals.BankedSales,
            BankedRecovery: totals.BankedRecovery,
            CreditSales: totals.CreditSales,
            CashExpenses: totals.CashExpenses,
            CashPurchases: totals.CashPurchases,
            CashSupplierPayments: totals.CashSupplierPayments,
            BankDeposit: stored is null ? decimal.Zero : stored!.Dec("bank_deposit"),
            AdvanceSales: totals.AdvanceSales,
            BankedPurchases: totals.BankedPurchases,
            BankedSupplierPayments: totals.BankedSupplierPayments,
            CashLoans: totals.CashLoans,
            BankedLoans: totals.BankedLoans,
            CountedCash: stored?.NullableDec("counted_cash"),
            Notes: stored?.Text("notes"),
            ClosedAt: stored?.Date("closed_at"),
            CashShopPayments: totals.CashShopPayments,
            BankedShopPayments: totals.BankedShopPayments);
    }

    /// <summary>
    /// Counted cash from the most recent counted day before <paramref name="beforeDay"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="beforeDay"/> is a full ISO date, so its raw string
    /// compares correctly against the stored book dates.
    /// </remarks>
    public static decimal CarriedForward(DbSession session, string beforeDay) =>
        CarriedForward(session, beforeDay, DrawerScope.For(session, beforeDay));

    /// <summary>
    /// The drawer's own carry-forward. Each drawer's counted cash is carried
    /// straight into its own next day — two counters' drawers are two cash
    /// pots, not one.
    /// </summary>
    public static decimal CarriedForward(DbSession session, string beforeDay, DrawerScope? scope) =>
        CarriedForwardStored(session, beforeDay, Store(scope));

    /// <summary>
    /// Only days strictly before beforeDay with a non-null counted_cash qualify. An opened but
    /// uncounted day is skipped, and with none at all the opening is 0. Raw string comparison works
    /// because keys are zero-padded yyyy-MM-dd, for example 2024-03-09 &lt; 2024-03-10.
    /// </summary>
    private static decimal CarriedForwardStored(DbSession session, string beforeDay, DrawerScope? scope) =>
        scope is null || !scope.KeptPerCounter
            ? session.QuerySingleOrDefault(
                "SELECT counted_cash FROM day_book WHERE book_date < @beforeDay"
                    + Drawer(scope) + " AND counted_cash IS NOT NULL"
                    + " ORDER BY book_date DESC LIMIT 1",
                new { beforeDay, drawer = scope?.Name })?.Dec("counted_cash") ?? decimal.Zero
            : DrawerDays.CarriedForward(session, beforeDay, scope);

    // ---- The day's totals --------------------------------------------
    public static DayBookTotals Totals(DbSession session, string dayKey) =>
        Totals(session, dayKey, scope: null);

    public static DayBookTotals Totals(
        DbSession session, string dayKey, DrawerScope? scope)
    {
        // Cash, advance and everything else are three disjoint buckets for sales. Money taken from
        // a customer's advance is neither drawer cash nor a bank receipt, so it is kept apart in
        // advance_paid.
        var cash = PaymentMethods.SqlIsCash("payment_mode");
        var advance = PaymentMethods.SqlIsFromAdvance("payment_mode");
        var branch = BranchContext.Of(session);

        // Each measured where its underlying table says — which drawer's desk it
        // happened at. No scope, the whole shop.
        string Rows(string table, string idColumn) =>
            (scope?.OriginFilter(table, idColumn) ?? string.Empty)
                + branch.Filter(idColumn);

        var retailPaidOn = ReturnedCash.PaidOnItsDay(session, ReturnBook.Retail, "s");
        var wholesalePaidOn = ReturnedCash.PaidOnItsDay(session, ReturnBook.Wholesale, "w");
        // Each sale's paid figure is the first Payment ledger row tied to it, ordered by id, when
        // any ledger row references the sale at all. Only sales without ledger rows fall back to
        // the returned-cash expression. A sale with ledger rows but no Payment row counts as paid
        // 0, so its whole total lands in credit.
        var retail = session.QuerySingleOrDefault(FormattableString.Invariant($"""
            SELECT
              COALESCE(SUM(CASE WHEN {cash} THEN paid ELSE 0 END), 0) AS cash_paid,
              COALESCE(SUM(CASE WHEN NOT {cash} AND NOT {advance}
                                THEN paid ELSE 0 END), 0) AS banked_paid,
              COALESCE(SUM(CASE WHEN {advance} THEN paid ELSE 0 END), 0)
                AS advance_paid,
              COALESCE(SUM(total - paid), 0) AS credit
            FROM (
              SELECT
                s.payment_mode AS payment_mode,
                s.total AS total,
                CASE WHEN EXISTS (SELECT 1 FROM ledgers lx
                                   WHERE lx.reference_type = 'sale'
                                     AND lx.reference_id = s.id)
                     THEN COALESCE((SELECT ABS(l.amount) FROM ledgers l
                                     WHERE l.reference_type = 'sale'
                                       AND l.reference_id = s.id
                                       AND l.transaction_type = 'Payment'
                                     ORDER BY l.id
                                     LIMIT 1), 0)
                     ELSE {retailPaidOn} END AS paid
              FROM sales s
              WHERE DATE(s.sale_date) = @dayKey AND s.status != 'Deleted'{Rows("sales", "s.id")}
            )
            """), new { dayKey });

        var wholesale = session.QuerySingleOrDefault(FormattableString.Invariant($"""
            SELECT
              COALESCE(SUM(CASE WHEN {cash} THEN paid ELSE 0 END), 0) AS cash_paid,
              COALESCE(SUM(CASE WHEN NOT {cash} AND NOT {advance}
                                THEN paid ELSE 0 END), 0) AS banked_paid,
              COALESCE(SUM(CASE WHEN {advance} THEN paid ELSE 0 END), 0)
                AS advance_paid,
              COALESCE(SUM(total - paid), 0) AS credit
            FROM (
              SELECT
                w.payment_mode AS payment_mode,
                w.total AS total,
                CASE WHEN EXISTS (SELECT 1 FROM ledgers lx
                                   WHERE lx.reference_type = 'wholesale_sale'
                                     AND lx.reference_id = w.id)
                     THEN COALESCE((SELECT ABS(l.amount) FROM ledgers l
                                     WHERE l.reference_type = 'wholesale_sale'
                                       AND l.reference_id = w.id
                                       AND l.transaction_type = 'Payment'
                                     ORDER BY l.id
                                     LIMIT 1), 0)
                     ELSE {wholesalePaidOn} END AS paid
              FROM wholesale_sales w
              WHERE DATE(w.sale_date) = @dayKey AND w.status != 'Deleted'{Rows("wholesale_sales", "w.id")}
            )
            """), new { dayKey });

        var recovery = RecoveryQueries.DayTotals(
            session, dayKey, Rows("ledgers", "id"));

        var cashExpenses = ExpenseRepository.CashOutOn(session, dayKey, Rows("expenses", "id"));

        // Purchases have no advance bucket: anything not cash is counted as banked_out. The paid
        // figure follows the same rule as sales, first Payment ledger row if the purchase has
        // ledger rows, else paid_amount.
        var purchases = session.QuerySingleOrDefault(FormattableString.Invariant($"""
            SELECT
              COALESCE(SUM(CASE WHEN {cash} THEN paid ELSE 0 END), 0) AS cash_out,
              COALESCE(SUM(CASE WHEN NOT {cash} THEN paid ELSE 0 END), 0) AS banked_out
            FROM (
              SELECT
                p.payment_mode AS payment_mode,
                CASE WHEN EXISTS (SELECT 1 FROM ledgers lx
                                   WHERE lx.reference_type = 'purchase'
                                     AND lx.reference_id = p.id)
                     THEN COALESCE((SELECT ABS(l.amount) FROM ledgers l
                                     WHERE l.reference_type = 'purchase'
                                       AND l.reference_id = p.id
                                       AND l.transaction_type = 'Payment'
                                     ORDER BY l.id
                                     LIMIT 1), 0)
                     ELSE p.paid_amount END AS paid
              FROM purchases p
              WHERE DATE(p.purchase_date) = @dayKey AND p.status != 'Deleted'{Rows("purchases", "p.id")}
            )
            """), new { dayKey });

        var supplierPayments = session.QuerySingleOrDefault(FormattableString.Invariant($"""
            SELECT
              COALESCE(SUM(CASE WHEN {cash} THEN amount ELSE 0 END), 0) AS cash_out,
              COALESCE(SUM(CASE WHEN NOT {cash} THEN amount ELSE 0 END), 0) AS banked_out
            FROM supplier_payments WHERE DATE(payment_date) = @dayKey{Rows("supplier_payments", "id")}
            """), new { dayKey });

        var shopPayments = ShopPaymentsOn(session, dayKey, Rows("ledgers", "l.id"));

        // Each figure is the retail and wholesale sum. A missing result row reads as 0 through
        // Value.
        return new DayBookTotals(
            CashSales: Value(retail, "cash_paid") + Value(wholesale, "cash_paid"),
            BankedSales: Value(retail, "banked_paid")
                       + Value(wholesale, "banked_paid"),
            AdvanceSales: Value(retail, "advance_paid")
                        + Value(wholesale, "advance_paid"),
            CreditSales: Value(retail, "credit") + Value(wholesale, "credit"),
            CashRecovery: recovery.CashRecovery,
            BankedRecovery: recovery.BankedRecovery,
            CashExpenses: cashExpenses,
            CashPurchases: Value(purchases, "cash_out"),
            CashSupplierPayments: Value(supplierPayments, "cash_out"),
            BankedPurchases: Value(purchases, "banked_out"),
            BankedSupplierPayments: Value(supplierPayments, "banked_out"),
            CashLoans: recovery.CashLoans,
            BankedLoans: recovery.BankedLoans,
            CashShopPayments: Value(shopPayments, "cash_out"),
            BankedShopPayments: Value(shopPayments, "banked_out"));
    }

    /// <summary>
    /// A day's payments made to linked shops, split into cash and banked, narrowed
    /// by <paramref name="rowFilter"/>.
    /// </summary>
    /// <remarks>
    /// A payment already recorded as a matching supplier payment is left out of
    /// the count.
    /// </remarks>
    internal static QuavaRix.Data.DbRow? ShopPaymentsOn(
        DbSession session, string dayKey, string rowFilter)
    {
        // Only positive shop Payment rows with no reference_type are counted. A matching supplier
        // payment for the shop's linked supplier, on the same date and amount within 0.001, drops
        // the row so one payment is not subtracted twice.
        var cash = PaymentMethods.SqlIsCash("l.payment_mode");

        return session.QuerySingleOrDefault(FormattableString.Invariant($"""
            SELECT
              COALESCE(SUM(CASE WHEN {cash} THEN l.amount ELSE 0 END), 0) AS cash_out,
              COALESCE(SUM(CASE WHEN NOT {cash} THEN l.amount ELSE 0 END), 0) AS banked_out
            FROM ledgers l
            WHERE l.entity_type = 'shop' AND l.transaction_type = 'Payment' AND l.reference_type IS NULL AND l.amount > 0
              AND DATE(l.transaction_date) = @dayKey{rowFilter}
              AND NOT EXISTS (SELECT 1 FROM supplier_payments sp
                              JOIN suppliers su ON su.id = sp.supplier_id
                              WHERE su.linked_shop_id = l.entity_id
                                AND sp.payment_date = l.transaction_date
                                AND ABS(ABS(sp.amount) - l.amount) < 0.001)
            """), new { dayKey });
    }

    /// <summary>
    /// The most recent booked days, newest first, each built for its own drawer scope.
    /// </summary>
    public static IReadOnlyList<DayBookDay> Recent(DbSession session, int limit = 30)
    {
        // The day book's own rows are listed when the writer speaks for every
        // drawer, when a day already holds several counters' rows, or when
        // no per-drawer table exists.
        var quiet = WriterDrawers.Of(session)
            is 0L;
        // The day book's own rows are listed when no writer drawer is set, when day_book already
        // holds several counters' rows, or when the per-drawer table is missing. Otherwise
        // per-drawer days are listed.
        var rows = quiet || DrawerScope.HasMultiCounterDayBook(session)
                   || !session.TableExists("v2_drawer_days")
            ? LegacyRecentDays(session, limit)
            : DrawerDays.RecentDays(session, limit);

        var days = new List<DayBookDay>();
        foreach (var r in rows)
        {
            // Rows whose book_date does not parse are skipped silently rather than failing the
            // list.
            if (LegacyDates.TryParse(r.Text("book_date")) is { } d)
            {
                // Each day is rebuilt through ForDate so it gets the drawer scope in force for
                // that day, not the scope used for listing.
                days.Add(ForDate(session, DateOnly.FromDateTime(d)));
            }
        }

        return days;
    }

    private static IReadOnlyList<DbRow> LegacyRecentDays(DbSession session, int limit)
    {
        var scope = Store(DrawerScope.For(session));
        return session.Query(
            scope is null
                ? "SELECT book_date FROM day_book ORDER BY book_date DESC LIMIT @limit"
                : "SELECT book_date FROM day_book WHERE counter_name = @drawer"
                    + " ORDER BY book_date DESC LIMIT @limit",
            new { limit, drawer = scope?.Name });
    }

    // ---- Commands --------------------------------------------------------

    /// <summary>Records today's (or any past day's) opening cash balance.</summary>
    public static DayBookWrite OpenDay(DbSession session, DateOnly day, decimal openingCash, long userId)
    {
        var key = DayKey(day);
        var now = Now(session);
        var scope = Store(DrawerScope.For(session, key));
        // Per-counter books are written by DrawerDays. Every command below returns early the same
        // way before touching day_book.
        if (scope is { KeptPerCounter: true })
        {
            return DrawerDays.Open(session, key, scope, openingCash, userId, now);
        }
        var drawer = scope?.Name;
        var existing = session.QuerySingleOrDefault(
            "SELECT id, closed_at FROM day_book WHERE book_date = @key"
                + Drawer(scope) + " LIMIT 1",
            new { key, drawer });

        if (existing is not null)
        {
            // A closed day keeps its opening. ReopenDay must run first.
            if (!existing.IsNull("closed_at"))
            {
                throw new DomainException(
                    "day_closed", "This day has been closed. It cannot be reopened.");
            }
            session.Execute(
                "UPDATE day_book SET opening_cash = @openingCash WHERE book_date = @key"
                    + Drawer(scope), new { openingCash = Dec.ToReal(openingCash), key, drawer });
            return new DayBookWrite(existing.Long("id"), false, [], null);
        }

        // A new day starts with bank_deposit 0 and no count.
        var id = session.Insert(scope is null
            ? "INSERT INTO day_book (book_date, opening_cash, bank_deposit, opened_at, opened_by) "
                + "VALUES (@key, @openingCash, 0, @now, @userId)"
            : "INSERT INTO day_book (book_date, counter_name, opening_cash, bank_deposit, opened_at, opened_by) "
                + "VALUES (@key, @drawer, @openingCash, 0, @now, @userId)",
            new { key, drawer, openingCash = Dec.ToReal(openingCash), now, userId });
        return new DayBookWrite(id, true, [], null);
    }

    /// <summary>Amends a day's banked cash; the day does not have to have been opened first.</summary>
    public static DayBookWrite SetBankDeposit(
        DbSession session, DateOnly day, decimal amount, long userId,
        long? accountId, decimal? entry = null)
    {
        var key = DayKey(day);
        var now = Now(session);
        var scope = Store(DrawerScope.For(session, key));
        if (scope is { KeptPerCounter: true })
        {
            return DrawerDays.SetBankDeposit(session, key, day, scope, amount, userId, accountId, now, entry);
        }
        var drawer = scope?.Name;
        var existing = session.QuerySingleOrDefault(
            "SELECT id, closed_at FROM day_book WHERE book_date = @key"
                + Drawer(scope) + " LIMIT 1",
            new { key, drawer });
        // A deposit on an unopened day creates the row, taking the carried-forward cash as its
        // opening.
        if (existing is null)
        {
            var id = session.Insert(scope is null
                ? "INSERT INTO day_book (book_date, opening_cash, bank_deposit, opened_at, opened_by) "
                    + "VALUES (@key, @opening, @amount, @now, @userId)"
                : "INSERT INTO day_book (book_date, counter_name, opening_cash, bank_deposit, opened_at, opened_by) "
                    + "VALUES (@key, @drawer, @opening, @amount, @now, @userId)",
                new
                {
                    key, drawer, opening = Dec.ToReal(CarriedForward(session, key, scope)),
                    amount = Dec.ToReal(amount), now, userId
                });
            // A typed entry posts only the signed delta. Otherwise the full amount replaces every
            // existing posting for the day.
            var (removedN, postingN) = entry is { } typedN
                ? PostDepositEntry(session, day, typedN, accountId, userId,
                    DepositReference(key, scope?.Name), DepositNotes(key, scope?.Name))
                : PostDeposit(session, key, day, amount, accountId, userId,
                    DepositReference(key, scope?.Name), DepositNotes(key, scope?.Name));
            return new DayBookWrite(id, true, removedN, postingN);
        }
        // A closed day's deposit cannot change, so its bank ledger row stays in step with the
        // stored amount.
        if (!existing.IsNull("closed_at"))
        {
            throw new DomainException("day_closed", "This day has been closed.");
        }

        session.Execute(
            "UPDATE day_book SET bank_deposit = @amount WHERE book_date = @key"
                + Drawer(scope),
            new { amount = Dec.ToReal(amount), key, drawer });
        var (removed, posting) = entry is { } typed
            ? PostDepositEntry(session, day, typed, accountId, userId,
                DepositReference(key, scope?.Name), DepositNotes(key, scope?.Name))
            : PostDeposit(session, key, day, amount, accountId, userId,
                DepositReference(key, scope?.Name), DepositNotes(key, scope?.Name));
        return new DayBookWrite(existing.Long("id"), false, removed, posting);
    }

    /// <summary>
    /// The day's banked cash, posted into the bank ledger — or not at all when
    /// the shop keeps none. Every deposit state converges on the same single row:
    /// an amount standing means a row carrying it (several rows are
    /// reconciled down to one); no amount standing means none at all.
    /// </summary>
    internal static (IReadOnlyList<Banking.BankEntrySnapshot> removed, BankPosting? posting) PostDeposit(
        DbSession session, string key, DateOnly day, decimal amount, long? accountId,
        long userId, string reference, string notes, string ownRows = "")
    {
        // Every bank row for this reference is removed first, so repeated saves never stack
        // postings. Table is a constant, so concatenating it into the SQL adds no input. ownRows
        // must be empty or start with AND.
        var existing = session.Query(
            "SELECT id, account_id FROM bank_transactions WHERE source_type = '" + Table
                + "' AND reference = @key" + ownRows + " ORDER BY id",
            new { key = reference });
        var removed = new List<Banking.BankEntrySnapshot>();
        foreach (var row in existing)
        {
            var snapshot = Banking.AccountPosting.RemoveEntry(session, row.Long("id"));
            if (snapshot is not null)
            {
                removed.Add(snapshot);
            }
        }

        var merging = removed.Count > 0;
        // With no account given, the re-post goes to the account of the first removed row, in id
        // order.
        var resolved = accountId
            ?? (merging ? removed[0].AccountId : (long?)null);
        // Amount zero or below leaves no row. Posting is skipped when no account resolves, or when
        // the feature is off and there was nothing to replace. A replaced row is re-posted even
        // with posting switched off.
        if (resolved is null || amount <= 0m || (!merging && !Banking.AccountPosting.IsEnabled(session)))
        {
            return (removed, null);
        }

        var posting = Banking.AccountPosting.Post(session, resolved, "Bank Transfer",
            amount, "in", day.ToDateTime(TimeOnly.MinValue), Table, null,
            reference, notes, userId);
        return (removed, posting);
    }

    /// <summary>
    /// A day overview's bank cell saved as a RUPEE AMOUNT, signed: positive banks
    /// it, negative takes it back out, zero leaves the account untouched. The
    /// kind of entry follows from the sign at save time — a negative figure
    /// posts as an outflow — so editing the figure later can change the KIND
    /// of entry, not just its amount.
    /// </summary>
    internal static (IReadOnlyList<Banking.BankEntrySnapshot> removed, BankPosting? posting) PostDepositEntry(
        DbSession session, DateOnly day, decimal entry, long? accountId,
        long userId, string reference, string notes, string ownRows = "")
    {
        // Zero is a no-op: nothing removed, nothing posted.
        if (entry == decimal.Zero)
        {
            return ([], null);
        }

        // No account chosen: a negative (withdrawal) entry recovers the account
        // the day's latest deposit was banked into.
        var resolved = accountId
            ?? (entry < decimal.Zero
                ? session.QuerySingleOrDefault(
                    "SELECT account_id FROM bank_transactions WHERE source_type = '" + Table
                        + "' AND reference = @reference" + ownRows + " ORDER BY id DESC LIMIT 1",
                    new { reference })?.NullableLong("account_id")
                : null);
        // A positive entry needs posting switched on. A withdrawal with a resolvable account posts
        // even when it is off.
        if (resolved is null || (entry > decimal.Zero && !Banking.AccountPosting.IsEnabled(session)))
        {
            return ([], null);
        }

        // The ledger stores the magnitude, and direction carries the sign. For example, -500 posts
        // 500 "out" noted "Taken back: …".
        var posting = Banking.AccountPosting.Post(session, resolved, "Bank Transfer",
            Math.Abs(entry), entry > decimal.Zero ? "in" : "out",
            day.ToDateTime(TimeOnly.MinValue), Table, null, reference,
            entry > decimal.Zero ? notes : "Taken back: " + notes, userId);
        return ([], posting);
    }

    /// <summary>
    /// A deposit's bank-ledger external key: the day's own key — one row per
    /// day among only day-level deposits — or, once the shop's multiple cash
    /// drawers are kept separately, the day's key AND its drawer's own name,
    /// so each drawer's bank amendment stays its own row instead of two
    /// drawers editing one shared one. Must be applied identically at save,
    /// reopen and delete, so the three always find the same row.
    /// </summary>
    internal static string DepositReference(string key, string? drawer) =>
        drawer is null ? key : key + "|" + drawer;

    internal static string DepositNotes(string key, string? drawer) =>
        drawer is null ? DepositNote(key) : DepositNote(key) + " from " + drawer;

    /// <summary>
    /// Locks the day at <paramref name="countedCash"/>. The day need not have been
    /// opened first — an unopened day takes the carried-forward cash as its
    /// opening balance and is opened and closed in one step.
    /// </summary>
    public static DayBookWrite CloseDay(
        DbSession session, DateOnly day, decimal countedCash, string? notes, long userId)
    {
        var key = DayKey(day);
        var now = Now(session);
        var scope = Store(DrawerScope.For(session, key));
        if (scope is { KeptPerCounter: true })
        {
            return DrawerDays.Close(session, key, scope, countedCash, notes, userId, now);
        }
        var drawer = scope?.Name;
        var existing = session.QuerySingleOrDefault(
            "SELECT id, closed_at FROM day_book WHERE book_date = @key"
                + Drawer(scope) + " LIMIT 1",
            new { key, drawer });

        // Closing twice is refused, so counted_cash is written once until a reopen.
        if (existing is not null)
        {
            if (!existing.IsNull("closed_at"))
            {
                throw new DomainException("day_closed", "This day has already been closed.");
            }
        }

        if (existing is null)
        {
            // Opening and closing in one insert stamps opened_at and closed_at with the same time
            // and the same user.
            var id = session.Insert(scope is null
                ? "INSERT INTO day_book (book_date, opening_cash, bank_deposit, counted_cash, notes, opened_at, opened_by, closed_at, closed_by)\r\n"
                       + "VALUES (@key, @opening, 0, @counted, @notes, @now, @userId, @now, @userId)"
                : "INSERT INTO day_book (book_date, counter_name, opening_cash, bank_deposit, counted_cash, notes, opened_at, opened_by, closed_at, closed_by)\r\n"
                       + "VALUES (@key, @drawer, @opening, 0, @counted, @notes, @now, @userId, @now, @userId)",
                new
                {
                    key, drawer, opening = Dec.ToReal(CarriedForward(session, key, scope)),
                    counted = Dec.ToReal(countedCash), notes, now, userId
                });
            return new DayBookWrite(id, true, [], null);
        }

        session.Execute(
            "UPDATE day_book SET counted_cash = @counted, notes = @notes, closed_at = @now, closed_by = @userId"
                + " WHERE book_date = @key"
                + Drawer(scope),
            new { counted = Dec.ToReal(countedCash), notes, now, userId, key, drawer });
        return new DayBookWrite(existing.Long("id"), false, [], null);
    }

    /// <summary>
    /// Reopens a locked day for correction, clearing its counted cash and closure
    /// stamp — never its opening cash or banked amount, which describe what
    /// actually happened that day rather than the eod figures.
    /// </summary>
    public static DayBookWrite? ReopenDay(DbSession session, DateOnly day)
    {
        var key = DayKey(day);
        var scope = Store(DrawerScope.For(session, key));
        if (scope is { KeptPerCounter: true })
        {
            return DrawerDays.Reopen(session, key, scope);
        }
        var drawer = scope?.Name;
        // The id is read before the update only to return it. A missing row means nothing was
        // reopened, so the method returns null.
        var id = session.QuerySingleOrDefault(
            "SELECT id FROM day_book WHERE book_date = @key" + Drawer(scope) + " LIMIT 1",
            new { key, drawer })?.Long("id");

        // Opening cash and bank_deposit are left as stored.
        session.Execute(
            "UPDATE day_book SET counted_cash = NULL, closed_at = NULL, closed_by = NULL"
                + " WHERE book_date = @key" + Drawer(scope),
            new { key, drawer });

        return id is not { } writeId ? null : new DayBookWrite(writeId, false, [], null);
    }

    public static DayBookDrawers Drawers(DbSession session, DateOnly day) =>
        DrawerDays.All(session, day);

    /// <summary>The single stored form every timestamp this table records takes.</summary>
    internal static string Now(DbSession session) =>
        LegacyDates.ToIso(session.Database.Clock.LocalNow);

    public DayBookDay ForDate(DateOnly day) =>
        database.Read(s => ForDate(s, day));

    public DayBookTotals Totals(string dayKey) =>
        database.Read(s => Totals(s, dayKey));

    public IReadOnlyList<DayBookDay> Recent(int limit = 30) =>
        database.Read(s => Recent(s, limit));

    public DayBookRow? Row(DateOnly day) =>
        database.Read(s => Row(s, DayKey(day)));

    public DayBookDay ShopDay(DateOnly day) =>
        database.Read(s => ShopDay(s, day));

    internal static decimal Value(DbRow? r, string column) => r?.Dec(column) ?? decimal.Zero;
}
