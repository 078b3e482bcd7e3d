/*
 * Builds one SQL query per kind of money or khata movement and maps its rows into DailyEntry
 * values for an inclusive range of days. Each query reads the range through the @a and @b
 * parameters from DailyRegisterRepository.Range, and compares DATE(...) of a timestamp so that any
 * time on the last day still counts. Every query selects the same column aliases (at, ref, party,
 * amount, mode, kind, who, channel, source_id and so on), so DailyEntryRows.Map and
 * DailyEntry.FromRow can read any of them. Each query sorts newest first with undated rows last,
 * and breaks ties by source id. Ledger-based queries resolve the party through PartyJoins and
 * PartyName. AccountEntries instead pairs each row with the direction its account saw, and marks
 * two opposite rows as an account transfer when they have the same amount, date and creator and
 * adjacent ids.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// The SQL that folds the day's money movements into one flat ledger over any range of days.
/// </summary>
public static class MoneyMovements
{
    /// <summary>A bill paid in full when it was made.</summary>
    public const string PaidInFull = "Sale paid in full";

    /// <summary>A retail bill closed from a customer's stored advance.</summary>
    public const string FromAdvance = "Paid from advance";

    /// <summary>
    /// These kind labels are spliced into the kind column as SQL string literals, so each value
    /// must stay free of single quotes, or the query text breaks. CreditPurchase is used by
    /// CreditPurchases, WriteOff by WriteOffs, ShopPayment by ShopPayments, and OpeningBalance by
    /// OpeningBalances.
    /// </summary>
    public const string CreditPurchase = "Purchase on credit";
    public const string WriteOff = "Write-off";
    public const string ShopPayment = "Shop payment";
    public const string OpeningBalance = "Opening balance";

    /// <summary>
    /// SupplierNoteLines maps 'Credit Note', 'Debit Note' and 'Credit Note Cancelled' to the first
    /// three labels by name. Any other type falls to SupplierDebitNoteCancelled through the CASE
    /// ELSE, which its WHERE clause limits to 'Debit Note Cancelled'. PurchaseReturns picks between
    /// the last two labels in the same way.
    /// </summary>
    public const string SupplierCreditNote = "Supplier credit note";
    public const string SupplierDebitNote = "Supplier debit note";
    public const string SupplierCreditNoteCancelled = "Supplier credit note cancelled";
    public const string SupplierDebitNoteCancelled = "Supplier debit note cancelled";
    public const string PurchaseReturn = "Purchase return";
    public const string PurchaseReturnCancelled = "Purchase return cancelled";

    /// <summary>
    /// AccountEntries writes 'Account transfer', 'Money into account' and 'Money out of account' as
    /// literals that match these values, rather than splicing them in. Changing one of these
    /// constants therefore does not change what that query returns. CashToBank is spliced into
    /// CashToBankDeposits.
    /// </summary>
    public const string AccountIn = "Money into account";
    public const string AccountOut = "Money out of account";
    public const string AccountTransfer = "Account transfer";
    public const string CashToBank = "Cash to bank";

    /// <summary>
    /// Channel tags are spliced into the channel column. Other channels are written as literals in
    /// the SQL: 'retail', 'wholesale', 'purchase', 'writeoff' and 'shoppay', plus 'transfer' and
    /// 'account' in AccountEntries. DailyRegisterRules.CreditSummary counts bills by comparing
    /// Channel with "retail" and "wholesale".
    /// </summary>
    public const string OpeningChannel = "opening";
    public const string SupplierNoteChannel = "suppliernote";
    public const string PurchaseReturnChannel = "purchasereturn";
    public const string AccountChannel = "account";
    public const string TransferChannel = "transfer";
    public const string DepositChannel = "deposit";

    /// <summary>
    /// Takes the first non-null name of the customer, the shop or the supplier. Each join in
    /// PartyJoins is gated on entity_type, so at most one of the three is non-null for a ledger
    /// row. This expression depends on the lc, lsh and lsu aliases that PartyJoins declares.
    /// </summary>
    private const string PartyName =
        "COALESCE(lc.name, lsh.shop_name, lsu.company_name)";

    /// <summary>
    /// Needs the ledger table aliased as l. Because each join also tests entity_type, a supplier
    /// ledger row with entity_id 5 joins only suppliers id 5, never a customer or shop that also
    /// has id 5.
    /// </summary>
    private const string PartyJoins =
        """
        LEFT JOIN customers lc ON l.entity_type = 'customer' AND lc.id = l.entity_id
        LEFT JOIN shops lsh ON l.entity_type = 'shop' AND lsh.id = l.entity_id
        LEFT JOIN suppliers lsu ON l.entity_type = 'supplier' AND lsu.id = l.entity_id
        """;

    /// <summary>
    /// Bills taken whole at the counter or from a stored advance. A bill settled
    /// in more than one payment is not here.
    /// </summary>
    public static IReadOnlyList<DailyEntry> BillsPaidInFull(DbSession session, DateOnly from, DateOnly to)
    {
        // Both calls return SQL text, not numbers. Each is spliced three times below: as the
        // amount, in the fully-paid test and in the positive-payment test.
        var retail = DailyRegisterRepository.SalePaidWithBill(session);
        var wholesale = DailyRegisterRepository.WholesalePaidWithBill(session);

        // A bill is kept when the paid part leaves at most 0.009 unpaid, or when it was paid by
        // Advance whatever the remainder, and only when more than 0.009 was actually taken. For
        // example, total 500 with 499.995 paid leaves 0.005 and is kept. With 450 paid, 50 is
        // left, so the bill is dropped unless its mode is Advance. The wholesale branch lists its
        // columns by position, so they must stay in the same order as the retail aliases. The
        // final ORDER BY sorts the whole union: newest first, retail (part_order 0) before
        // wholesale (1) at the same moment, then by bill id. Each matching inward bank transaction
        // yields its own row, ordered by its id through posting_order. Wholesale party_balance
        // comes only from shops, so a bill to a supplier party carries a null balance.
        var sql = $"""
            SELECT
              s.sale_date        AS at,
              s.invoice_number   AS ref,
              COALESCE(c.name, s.customer_name, 'Walk-in') AS party,
              c.phone            AS party_phone,
              c.village          AS party_place,
              s.total            AS bill_total,
              {retail}         AS amount,
              s.payment_mode     AS mode,
              CASE WHEN s.payment_mode = 'Advance' THEN '{FromAdvance}' ELSE '{PaidInFull}' END AS kind,
              u.name             AS who,
              'retail'           AS channel,
              s.id               AS source_id,
              acc.bank_name      AS account_name,
              acc.account_type   AS account_kind,
              c.balance          AS party_balance,
              0                  AS part_order,
              bt.id              AS posting_order
            FROM sales s
            LEFT JOIN customers c ON c.id = s.customer_id
            LEFT JOIN users u     ON u.id = s.created_by
            LEFT JOIN bank_transactions bt ON bt.source_type = 'sale' AND bt.source_id = s.id AND bt.direction = 'in'
            LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
            WHERE DATE(s.sale_date) BETWEEN @a AND @b
              AND s.status != 'Deleted'
              AND ((s.total - {retail}) <= 0.009 OR s.payment_mode = 'Advance')
              AND {retail} > 0.009

            UNION ALL

            SELECT
              w.sale_date, w.invoice_number, COALESCE(sh.shop_name, sp.company_name), COALESCE(sh.phone, sp.phone), COALESCE(sh.area, sp.city),
              w.total, {wholesale}, w.payment_mode,
              CASE WHEN w.payment_mode = 'Advance' THEN '{FromAdvance}' ELSE '{PaidInFull}' END, u.name,
              'wholesale', w.id, acc.bank_name, acc.account_type, sh.balance, 1, bt.id
            FROM wholesale_sales w
            LEFT JOIN shops sh ON sh.id = w.shop_id AND w.party_type <> 'supplier'
            LEFT JOIN suppliers sp ON sp.id = w.shop_id AND w.party_type = 'supplier'
            LEFT JOIN users u  ON u.id = w.created_by
            LEFT JOIN bank_transactions bt ON bt.source_type = 'wholesale_sale' AND bt.source_id = w.id AND bt.direction = 'in'
            LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
            WHERE DATE(w.sale_date) BETWEEN @a AND @b
              AND w.status != 'Deleted'
              AND ((w.total - {wholesale}) <= 0.009 OR w.payment_mode = 'Advance')
              AND {wholesale} > 0.009

            ORDER BY at DESC NULLS LAST, part_order NULLS FIRST, source_id NULLS FIRST, posting_order NULLS FIRST
            """;

        // Range supplies @a and @b as the two ends of the range. Map turns each result row into a
        // DailyEntry.
        return DailyEntryRows.Map(session.Query(sql, DailyRegisterRepository.Range(from, to)));
    }

    /// <summary>Purchases not paid in full — the unpaid part went on the supplier's khata.</summary>
    public static IReadOnlyList<DailyEntry> CreditPurchases(DbSession session, DateOnly from, DateOnly to)
    {
        // Returns a SQL expression, spliced here three times: as the paid column, inside the
        // unpaid amount, and in the WHERE test.
        var paid = DailyRegisterRepository.LedgerPaid("p", "purchase", "plx", "pl");

        // The entry's amount is the unpaid remainder, not the bill total. For example, total 1,000
        // with 600 paid gives a row of 400. Fully paid purchases, and those within 0.009 of full,
        // give no row. Mode is fixed to Khata because the remainder is a supplier debt, not money
        // that moved. Deleted purchases are skipped.
        var sql = $"""
            SELECT
              p.purchase_date    AS at,
              p.invoice_number   AS ref,
              sup.company_name   AS party,
              sup.phone          AS party_phone,
              NULL               AS party_place,
              p.total            AS bill_total,
              {paid}             AS paid,
              (p.total - {paid}) AS amount,
              'Khata'            AS mode,
              '{CreditPurchase}' AS kind,
              u.name             AS who,
              'purchase'         AS channel,
              p.id               AS source_id,
              sup.balance        AS party_balance
            FROM purchases p
            LEFT JOIN suppliers sup ON sup.id = p.supplier_id
            LEFT JOIN users u       ON u.id = p.created_by
            WHERE DATE(p.purchase_date) BETWEEN @a AND @b
              AND p.status != 'Deleted'
              AND (p.total - {paid}) > 0.009
            ORDER BY p.purchase_date DESC NULLS LAST, p.id
            """;

        // Read with the same @a and @b range, so a purchase at any time on the last day is
        // included.
        return DailyEntryRows.Map(session.Query(sql, DailyRegisterRepository.Range(from, to)));
    }

    /// <summary>Supplier credit and debit notes, and their cancellations.</summary>
    public static IReadOnlyList<DailyEntry> SupplierNoteLines(DbSession session, DateOnly from, DateOnly to)
    {
        // The sign comes from the transaction type, not from the stored amount, because ABS is
        // taken first. A Credit Note or a cancelled Debit Note shows negative, and a Debit Note or
        // a cancelled Credit Note shows positive. For example, a Credit Note stored as either 250
        // or -250 shows as -250. The balance prefers the supplier, then the shop, then the
        // customer, which is the reverse of the name order.
        return DailyEntryRows.Map(session.Query($"""
            SELECT
              l.transaction_date AS at,
              NULL               AS ref,
              {PartyName}        AS party,
              COALESCE(lc.phone, lsh.phone, lsu.phone) AS party_phone,
              NULL               AS party_place,
              CASE WHEN l.transaction_type IN ('Credit Note', 'Debit Note Cancelled') THEN -ABS(l.amount) ELSE ABS(l.amount) END AS amount,
              'Khata'            AS mode,
              CASE l.transaction_type
                WHEN 'Credit Note' THEN '{SupplierCreditNote}'
                WHEN 'Debit Note' THEN '{SupplierDebitNote}'
                WHEN 'Credit Note Cancelled' THEN '{SupplierCreditNoteCancelled}'
                ELSE '{SupplierDebitNoteCancelled}' END AS kind,
              u.name             AS who,
              '{SupplierNoteChannel}' AS channel,
              l.id               AS source_id,
              COALESCE(lsu.balance, lsh.balance, lc.balance) AS party_balance,
              l.description      AS note
            FROM ledgers l
            {PartyJoins}
            LEFT JOIN users u ON u.id = l.created_by
            WHERE l.transaction_type IN ('Credit Note', 'Debit Note', 'Credit Note Cancelled', 'Debit Note Cancelled')
              AND DATE(l.transaction_date) BETWEEN @a AND @b
            ORDER BY l.transaction_date DESC NULLS LAST, l.id
            """, DailyRegisterRepository.Range(from, to)));
    }

    /// <summary>Supplier goods returns, confirmed and cancelled.</summary>
    public static IReadOnlyList<DailyEntry> PurchaseReturns(DbSession session, DateOnly from, DateOnly to)
    {
        // A confirmed return shows as a negative amount and its cancellation as a positive one,
        // again after ABS, so the stored sign is ignored. The return number fills ref only when
        // the ledger row's reference_type is 'purchase_return'; otherwise ref is null.
        return DailyEntryRows.Map(session.Query($"""
            SELECT
              l.transaction_date AS at,
              pr.return_number   AS ref,
              {PartyName}        AS party,
              COALESCE(lc.phone, lsh.phone, lsu.phone) AS party_phone,
              NULL               AS party_place,
              CASE WHEN l.transaction_type = 'Purchase Return' THEN -ABS(l.amount) ELSE ABS(l.amount) END AS amount,
              'Khata'            AS mode,
              CASE WHEN l.transaction_type = 'Purchase Return' THEN '{PurchaseReturn}' ELSE '{PurchaseReturnCancelled}' END AS kind,
              u.name             AS who,
              '{PurchaseReturnChannel}' AS channel,
              l.id               AS source_id,
              COALESCE(lsu.balance, lsh.balance, lc.balance) AS party_balance,
              l.description      AS note
            FROM ledgers l
            {PartyJoins}
            LEFT JOIN purchase_returns pr ON l.reference_type = 'purchase_return' AND pr.id = l.reference_id
            LEFT JOIN users u ON u.id = l.created_by
            WHERE l.transaction_type IN ('Purchase Return', 'Purchase Return Cancelled')
              AND DATE(l.transaction_date) BETWEEN @a AND @b
            ORDER BY l.transaction_date DESC NULLS LAST, l.id
            """, DailyRegisterRepository.Range(from, to)));
    }

    /// <summary>
    /// Money the shop wrote off.
    /// </summary>
    /// <remarks>
    /// The amount is the <i>party's khata reduction</i>, not money received, so the
    /// entry must not sit under Money Received.
    /// </remarks>
    public static IReadOnlyList<DailyEntry> WriteOffs(DbSession session, DateOnly from, DateOnly to)
    {
        // Only customer and shop parties are joined here, so a write-off against any other entity
        // type has a null party, phone and balance. Phone and place come only from the customer.
        // The amount is always shown positive through ABS.
        return DailyEntryRows.Map(session.Query($"""
            SELECT
              l.transaction_date AS at,
              NULL               AS ref,
              COALESCE(lc.name, lsh.shop_name) AS party,
              lc.phone           AS party_phone,
              lc.village         AS party_place,
              ABS(l.amount)      AS amount,
              'Khata'            AS mode,
              '{WriteOff}'       AS kind,
              u.name             AS who,
              'writeoff'         AS channel,
              l.id               AS source_id,
              COALESCE(lc.balance, lsh.balance) AS party_balance,
              l.description      AS note
            FROM ledgers l
            LEFT JOIN users u ON u.id = l.created_by
            LEFT JOIN customers lc ON l.entity_type = 'customer' AND lc.id = l.entity_id
            LEFT JOIN shops lsh ON l.entity_type = 'shop' AND lsh.id = l.entity_id
            WHERE l.transaction_type = 'Write-off'
              AND DATE(l.transaction_date) BETWEEN @a AND @b
            ORDER BY l.transaction_date DESC NULLS LAST, l.id
            """, DailyRegisterRepository.Range(from, to)));
    }

    /// <summary>
    /// Payments a shop made on its khata with no bill behind them — money received.
    /// </summary>
    public static IReadOnlyList<DailyEntry> ShopPayments(DbSession session, DateOnly from, DateOnly to)
    {
        // Skip negative amounts, and any payment a linked supplier record already
        // holds a twin of — otherwise the register counts one event twice.
        return DailyEntryRows.Map(session.Query($"""
            SELECT
              l.transaction_date AS at,
              NULL               AS ref,
              sh.shop_name       AS party,
              sh.phone           AS party_phone,
              sh.area            AS party_place,
              l.amount           AS amount,
              l.payment_mode     AS mode,
              '{ShopPayment}'    AS kind,
              u.name             AS who,
              'shoppay'          AS channel,
              l.id               AS source_id,
              sh.balance         AS party_balance,
              l.description      AS note
            FROM ledgers l
            LEFT JOIN shops sh ON sh.id = l.entity_id
            LEFT JOIN users u  ON u.id = l.created_by
            WHERE l.entity_type = 'shop' AND l.transaction_type = 'Payment' AND l.reference_type IS NULL AND l.amount > 0
              AND DATE(l.transaction_date) BETWEEN @a AND @b
              AND NOT EXISTS (SELECT 1 FROM supplier_payments sp
                              JOIN suppliers su ON su.id = sp.supplier_id
                              WHERE su.linked_shop_id = l.entity_id
                                AND sp.payment_date = l.transaction_date
                                AND ABS(ABS(sp.amount) - l.amount) < 0.001)
            ORDER BY l.transaction_date DESC NULLS LAST, l.id
            """, DailyRegisterRepository.Range(from, to)));
    }

    /// <summary>
    /// A party's opening balance — a khata amount, NOT money received.
    /// </summary>
    public static IReadOnlyList<DailyEntry> OpeningBalances(DbSession session, DateOnly from, DateOnly to)
    {
        // Unlike write-offs and notes, the stored amount keeps its sign, so a negative opening
        // balance shows as negative. Name, phone, place and balance each take the first non-null
        // value of customer, shop and supplier.
        return DailyEntryRows.Map(session.Query($"""
            SELECT
              l.transaction_date AS at,
              NULL               AS ref,
              {PartyName}        AS party,
              COALESCE(lc.phone, lsh.phone, lsu.phone) AS party_phone,
              COALESCE(lc.village, lsh.area, lsu.city) AS party_place,
              l.amount           AS amount,
              'Khata'            AS mode,
              '{OpeningBalance}' AS kind,
              u.name             AS who,
              '{OpeningChannel}' AS channel,
              l.id               AS source_id,
              COALESCE(lc.balance, lsh.balance, lsu.balance) AS party_balance,
              l.description      AS note
            FROM ledgers l
            {PartyJoins}
            LEFT JOIN users u ON u.id = l.created_by
            WHERE l.transaction_type = 'OpeningBalance'
              AND DATE(l.transaction_date) BETWEEN @a AND @b
            ORDER BY l.transaction_date DESC NULLS LAST, l.id
            """, DailyRegisterRepository.Range(from, to)));
    }

    /// <summary>
    /// The movements in and out of the shop's own accounts, each with the direction
    /// that account saw — which is why it does not go through <see cref="DailyEntryRows"/>.
    /// </summary>
    public static IReadOnlyList<(DailyEntry Entry, bool In)> AccountEntries(DbSession session, DateOnly from, DateOnly to) =>
        session.Query($"""
            SELECT
              bt.txn_date        AS at,
              bt.reference       AS ref,
              acc.bank_name      AS party,
              bt.amount          AS amount,
              'Bank Transfer'    AS mode,
              CASE WHEN EXISTS (SELECT 1 FROM bank_transactions o
                     WHERE o.source_type IS NULL AND o.account_id <> bt.account_id
                       AND o.amount = bt.amount AND o.txn_date = bt.txn_date
                       AND COALESCE(o.created_by, 0) = COALESCE(bt.created_by, 0)
                       AND ((bt.direction = 'out' AND o.direction = 'in' AND o.id = bt.id + 1)
                         OR (bt.direction = 'in' AND o.direction = 'out' AND o.id = bt.id - 1))) THEN 'Account transfer'
                   WHEN bt.direction = 'in' THEN 'Money into account' ELSE 'Money out of account' END AS kind,
              u.name             AS who,
              CASE WHEN EXISTS (SELECT 1 FROM bank_transactions o
                     WHERE o.source_type IS NULL AND o.account_id <> bt.account_id
                       AND o.amount = bt.amount AND o.txn_date = bt.txn_date
                       AND COALESCE(o.created_by, 0) = COALESCE(bt.created_by, 0)
                       AND ((bt.direction = 'out' AND o.direction = 'in' AND o.id = bt.id + 1)
                         OR (bt.direction = 'in' AND o.direction = 'out' AND o.id = bt.id - 1))) THEN 'transfer' ELSE 'account' END AS channel,
              bt.id              AS source_id,
              acc.bank_name      AS account_name,
              acc.account_type   AS account_kind,
              NULLIF(TRIM(COALESCE(bt.category, '') || COALESCE(' · ' || NULLIF(TRIM(bt.notes), ''), '')), '') AS note,
              bt.direction       AS direction
            FROM bank_transactions bt
            LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
            LEFT JOIN users u ON u.id = bt.created_by
            WHERE bt.source_type IS NULL
              AND DATE(bt.txn_date) BETWEEN @a AND @b
            ORDER BY bt.txn_date DESC NULLS LAST, bt.id
            """, DailyRegisterRepository.Range(from, to))
        .Select(r => (DailyEntry.FromRow(r), r.Text("direction") == "in"))
        .ToList();

    /// <summary>
    /// Cash moved out of the till for banking — the day book's deposit, shown
    /// against the book day and the account it went into.
    /// </summary>
    public static IReadOnlyList<DailyEntry> CashToBankDeposits(DbSession session, DateOnly from, DateOnly to) =>
        DailyEntryRows.Map(session.Query($"""
            SELECT
              (d.book_date || 'T00:00:00.000') AS at,
              NULL               AS ref,
              COALESCE(acc.bank_name, 'Bank') AS party,
              d.bank_deposit     AS amount,
              '{CashToBank}'     AS kind,
              u.name             AS who,
              '{DepositChannel}' AS channel,
              d.id               AS source_id,
              acc.bank_name      AS account_name,
              acc.account_type   AS account_kind,
              ('Day Book of ' || d.book_date) AS note
            FROM day_book d
            LEFT JOIN bank_accounts acc ON acc.id = (SELECT bt.account_id FROM bank_transactions bt
                                                      WHERE bt.source_type = 'day_book'
                                                        AND (bt.reference = d.book_date OR SUBSTR(bt.reference, 1, LENGTH(d.book_date) + 1) = d.book_date || '|')
                                                      ORDER BY bt.id DESC LIMIT 1)
            LEFT JOIN users u ON u.id = d.opened_by
            WHERE d.bank_deposit > 0.009
              AND d.book_date BETWEEN @a AND @b
            ORDER BY d.book_date DESC, d.id
            """, DailyRegisterRepository.Range(from, to)));
}
