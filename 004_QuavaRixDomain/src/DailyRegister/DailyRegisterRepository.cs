using QuavaRix.Data;
using QuavaRix.Domain.Returns;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// Builds the book an owner writes at the end of the day — every credit bill, every recovery and
/// every payment, each a line, with who paid what to whom and the running balance (2026-07-03
/// owner request: "ek page main khata jatta hai, jiska daily hisab likha jata hai, daily aaj
/// kitna becha credit, aaj kitna milka recovery se, aaj kitna dena tha supplier ko, aaj kitna khud
/// diya, bank se, cheque se, cash se sab").
///
/// Shop expenses and cash loans leave the business but are not one of the three things this book
/// tracks. They still appear, because the page has to reconcile against the cash that actually moved.
/// </summary>
public sealed class DailyRegisterRepository
{
    private readonly AgroDatabase _database;

    public DailyRegisterRepository(AgroDatabase database)
    {
        _database = database;
    }

    // The payment alone, which is what this book counts as received — the portion the sale added
    // to khata is udhaar, not cash, and counting it as cash too would double it (owner's own
    // example: 5,000 recovery + 5,000 new bill is 10,000 of goods going out, 5,000 of cash coming
    // in and 5,000 more of khata). Owner, 2026-08-03: "panpali me jo nagad jama karwaya hai usko
    // bhi voucher me aa jana chahiye".
    //
    // A credit bill and its payment are two rows on the sale, so single-settling one — paying part
    // of a bill already on the khata (found 2026-07-07, "ek ka double show ho raha hai") — adds a
    // second payment row. The payment the page shows is therefore the bill's FIRST payment alone,
    // not the sum of them: the others are recoveries of the same bill, and recoveries already have
    // their own lines on this page. A bill with no ledger row at all keeps its paid amount, which
    // covers a few imported records that never logged one.
    // Owner, 2026-07-10: "ek din suppliers ko pay kiya bank transfer se aur usi din fir bill par
    // bhi payment add kar diya wo previous date me show nahi hui" — a bill paid on a later date than
    // it was made now logs its payment on that date, and must be shown there, on the day it was
    // received, so the day's register balances. This is NOT old money, so it is not "paid before".
    internal static string SalePaidOnItsDay(DbSession session) =>
        ReturnedCash.PaidOnItsDay(session, ReturnBook.Retail, "s");
    /// <summary>
    /// The alias passed here must be the one the wholesale_sales table carries in every query that
    /// embeds this text.
    /// </summary>
    internal static string WholesalePaidOnItsDay(DbSession session) =>
        ReturnedCash.PaidOnItsDay(session, ReturnBook.Wholesale, "w");

    /// <summary>
    /// Reads what a bill's payment is from the ledger when the bill has any ledger row at all. It
    /// takes the ABS of the lowest-id 'Payment' row, or 0 when ledger rows exist but none of them
    /// is a Payment. Only a bill with no ledger row falls back to paid, or to alias.paid_amount.
    /// Example: a 10,000 bill with payments of 3,000 and then 2,000 reads 3,000 paid and 7,000
    /// unpaid. probe and row are aliases inside subqueries correlated to alias, so they must differ
    /// from every alias in the outer query.
    /// </summary>
    internal static string LedgerPaid(string alias, string referenceType, string probe, string row,
        string? paid = null) =>
        $@"CASE WHEN EXISTS (SELECT 1 FROM ledgers {probe}
                   WHERE {probe}.reference_type = '{referenceType}'
                     AND {probe}.reference_id = {alias}.id)
     THEN COALESCE((SELECT ABS({row}.amount) FROM ledgers {row}
                     WHERE {row}.reference_type = '{referenceType}'
                       AND {row}.reference_id = {alias}.id
                       AND {row}.transaction_type = 'Payment'
                     ORDER BY {row}.id LIMIT 1), 0)
     ELSE {paid ?? alias + ".paid_amount"} END";

    /// <summary>
    /// The fallback for a bill with no ledger row is the ReturnedCash expression, not s.paid_amount
    /// itself. So the amount a bill shows as paid follows that expression wherever the ledger is
    /// silent.
    /// </summary>
    internal static string SalePaidWithBill(DbSession session) =>
        LedgerPaid("s", "sale", "slx", "sl", SalePaidOnItsDay(session));

    internal static string WholesalePaidWithBill(DbSession session) =>
        LedgerPaid("w", "wholesale_sale", "wlx", "wl", WholesalePaidOnItsDay(session));

    // -----------------------------------------------------------------
    //  Channels
    // -----------------------------------------------------------------

    /// <summary>Channel tags used both for keying items and for the history link.</summary>
    public const string ReturnChannel = "return";
    /// <summary>
    /// These constants are written into the SQL inside single quotes, so they must never contain a
    /// quote.
    /// </summary>
    public const string ReturnKind = "Sale return";

    /// <summary>
    /// The mode a return is shown under while it is still plain udhaar (2026-10-24 owner report:
    /// "jab retail wala khata se back kiya to retail khata before today prev khata jama me show
    /// nahi hota" — it took back what was lent, and the page never showed a rupee of the return
    /// coming the other way; only a cash return showed, because it is cash).
    /// </summary>
    public const string ReturnMode = "Khata";

    /// <summary>
    /// A return taken with no bill behind it, off a khata the shop keeps (2026-10-25 owner report:
    /// "dusre din jese rs taken back me walk-in customer me balance - click karne se show nahi ho rha"
    /// — a return off a KHATA stayed out of the credit page entirely, nothing to click on). It is the
    /// udhaar it took back, so it shows under the same nature a fresh credit bill does, keyed to the
    /// return's own date.
    /// </summary>
    public const string OpenReturnKind = "Sale return (no bill)";

    /// <summary>
    /// A bill adjustment recorded on the customer's khata (2026-08-25 owner report: "bill adjustment
    /// credit page below list par show nahi ho rha ... receipt value - along with the amount i want
    /// to see here reasons also written here - maine edit kiya to khata crdit ka hisab un customers
    /// ka matlab ek der ke baad change ho jata hai" — the adjustment lowered the reading rupee for
    /// rupee, identical to the row on the same khata carrying a cash receipt of the same size). An
    /// adjustment is not a receipt: it rewrites the bill, or leaves the customer's books square.
    /// </summary>
    public const string AdjustmentChannel = "adjustment";
    /// <summary>
    /// KhataAdjustments and the open-return parts write 'adjustment', 'Bill adjustment' and 'Sale
    /// return (no bill)' as literals, not through these constants. A change here has to be made
    /// there as well.
    /// </summary>
    public const string AdjustmentKind = "Bill adjustment";

    /// <summary>
    /// Returns empty text when the table does not exist, so the UNION simply loses this part. The
    /// text starts with UNION ALL, so it must be placed after a complete SELECT and before the
    /// ORDER BY. It must also supply the same 17 columns in the same order as CreditSales.
    /// </summary>
    private static string KhataAdjustments(DbSession session)
    {
        // 2026-12-09 (owner: "bill adjustment walko me send nahi ho rha"): an adjustment of a bill
        // that is on the khata (mode 'Khata') shows on this credit page, on the day of the adjustment,
        // for the retail and the wholesale book alike.
        if (!session.TableExists("v2_bill_adjustments")) return string.Empty;
        // The inner JOIN to sales or wholesale_sales drops any adjustment whose bill row is gone.
        // The party comes from shops or suppliers according to the bill's party_type.
        return @"
UNION ALL

-- A bill adjusted on the khata, on the day of the adjustment.
SELECT
  ad.adjustment_date, ad.adjustment_number, c.name, c.phone, c.village,
  NULL, NULL, ad.amount, 'Khata', 'Bill adjustment', u.name,
  'adjustment', s2.id, NULL, NULL,
  c.balance, 4
FROM v2_bill_adjustments ad
JOIN sales s2 ON s2.id = ad.bill_id
LEFT JOIN customers c ON c.id = ad.customer_id
LEFT JOIN users u     ON u.id = ad.created_by
WHERE DATE(ad.adjustment_date) BETWEEN @a AND @b
  AND ad.book = 'retail' AND ad.mode = 'Khata'

UNION ALL

-- A wholesale bill adjusted on the khata (owner, 2026-10-25): its shop, or the supplier it was made out to.
SELECT
  ad.adjustment_date, ad.adjustment_number, COALESCE(sh.shop_name, sp.company_name), COALESCE(sh.phone, sp.phone), COALESCE(sh.area, sp.city),
  NULL, NULL, ad.amount, 'Khata', 'Bill adjustment', u.name,
  'adjustment', w2.id, NULL, NULL,
  sh.balance, 5
FROM v2_bill_adjustments ad
JOIN wholesale_sales w2 ON w2.id = ad.bill_id
LEFT JOIN shops sh ON sh.id = w2.shop_id AND w2.party_type <> 'supplier'
LEFT JOIN suppliers sp ON sp.id = w2.shop_id AND w2.party_type = 'supplier'
LEFT JOIN users u  ON u.id = ad.created_by
WHERE DATE(ad.adjustment_date) BETWEEN @a AND @b
  AND ad.book = 'wholesale' AND ad.mode = 'Khata'";
    }

    private static string KhataOpenReturns(DbSession session)
    {
        // Same contract as KhataAdjustments: empty when the table is missing, otherwise one more
        // UNION ALL part of 17 columns.
        if (!session.TableExists("v2_open_returns")) return string.Empty;
        // The total is negated because the return takes udhaar back off the khata. A return with
        // no customer has no khata to come off and is left out.
        return @"
UNION ALL

-- A return without a bill taken off the khata, on the day of the return.
SELECT
  o.return_date, o.return_number, c.name, c.phone, c.village,
  NULL, NULL, -o.total, 'Khata', 'Sale return (no bill)', u.name,
  'return', NULL, NULL, NULL,
  c.balance, 6
FROM v2_open_returns o
LEFT JOIN customers c ON c.id = o.customer_id
LEFT JOIN users u     ON u.id = o.created_by
WHERE DATE(o.return_date) BETWEEN @a AND @b
  AND o.refund_mode = 'Khata' AND o.customer_id IS NOT NULL";
    }

    private static string KhataWholesaleOpenReturns(DbSession session)
    {
        if (!session.TableExists("v2_wholesale_open_returns")) return string.Empty;
        // Shop-only, with part_order 7. A return with no shop_id is left out for the same reason
        // as a retail one with no customer.
        return @"
UNION ALL

-- A shop's wholesale return without a bill taken off its khata, on the day of the return.
SELECT
  o.return_date, o.return_number, sh.shop_name, sh.phone, sh.area,
  NULL, NULL, -o.total, 'Khata', 'Sale return (no bill)', u.name,
  'return', NULL, NULL, NULL,
  sh.balance, 7
FROM v2_wholesale_open_returns o
LEFT JOIN shops sh ON sh.id = o.shop_id
LEFT JOIN users u  ON u.id = o.created_by
WHERE DATE(o.return_date) BETWEEN @a AND @b
  AND o.refund_mode = 'Khata' AND o.shop_id IS NOT NULL";
    }

    /// <summary>
    /// "Kharidari pe gaya khata" — every bill that left the counter unpaid, by day, with the
    /// customer's running khata balance beside it (2026-07-06 owner request).
    ///
    /// The unpaid amount itself is derived from the two things that are always consistent —
    /// <c>total − paid</c> — because a bill's own <c>balance_amount</c> column is not
    /// reliably maintained: a bill settled afterwards, in the wholesale book or by screen, leaves
    /// it at the figure it was saved with.
    /// </summary>
    public static IReadOnlyList<DailyEntry> CreditSales(DbSession session, DateOnly from, DateOnly to)
    {
        // Each expression is interpolated several times into one statement, in the SELECT and in
        // the WHERE. Its subqueries therefore run once per place they appear.
        var paid = SalePaidWithBill(session);
        var wholesalePaid = WholesalePaidWithBill(session);
        // Decides where the goods text comes from. SQLite builds it inside the query, and other
        // engines fill it afterwards in AttachItems.
        var sqlite = session.Engine == DbEngineKind.Sqlite;
        // The bill's own goods as one piece of text, so the daybook can read what was sold without
        // a second query once the rows reach it — it renders one line per entry and never opens
        // the bill. The retail card caption already carried this (2026-06-22 owner sale-log
        // request); on PostgreSQL these stay NULL and the items are attached after the query.
        var sqliteItems = sqlite ? SqliteItems("sale_items", "sale_id", "s") : "NULL";
        // On PostgreSQL the literal NULL keeps the column in place, so every UNION part still has
        // 17 columns.
        var wholesaleSqliteItems = sqlite ? SqliteItems("wholesale_sale_items", "wholesale_sale_id", "w") : "NULL";
        // Later UNION parts are positional. Each must supply the same 17 columns in this order,
        // and the column names come from this first SELECT. part_order 0 to 7 sorts the kinds of
        // row apart within one timestamp, and source_id then fixes the order within each kind. The
        // 0.009 threshold treats a sub-paisa remainder as settled: total 100.00 with 99.995 paid
        // leaves 0.005 and is not shown.
        var entries = DailyEntryRows.Map(session.Query($@"SELECT
  s.sale_date            AS at,
  s.invoice_number       AS ref,
  c.name                 AS party,
  c.phone                AS party_phone,
  c.village              AS party_place,
  s.total                AS bill_total,
  {paid}             AS paid,
  (s.total - {paid}) AS amount,
  s.payment_mode         AS mode,
  s.sale_type            AS kind,
  u.name            AS who,
  'retail'               AS channel,
  s.id                   AS source_id,
  (SELECT COUNT(*)  FROM sale_items si WHERE si.sale_id = s.id) AS line_count,
  {sqliteItems} AS items,
  c.balance              AS party_balance,
  0                      AS part_order
FROM sales s
LEFT JOIN customers c ON c.id = s.customer_id
LEFT JOIN users u     ON u.id = s.created_by
WHERE DATE(s.sale_date) BETWEEN @a AND @b
  AND s.status != 'Deleted'
  AND (s.total - {paid}) > 0.009

UNION ALL

SELECT
  w.sale_date            AS at,
  w.invoice_number       AS ref,
  COALESCE(sh.shop_name, sp.company_name) AS party,
  COALESCE(sh.phone, sp.phone)            AS party_phone,
  COALESCE(sh.area, sp.city)              AS party_place,
  w.total                AS bill_total,
  {wholesalePaid}        AS paid,
  (w.total - {wholesalePaid}) AS amount,
  w.payment_mode         AS mode,
  w.sale_type            AS kind,
  u.name            AS who,
  'wholesale'            AS channel,
  w.id                   AS source_id,
  (SELECT COUNT(*) FROM wholesale_sale_items wi WHERE wi.wholesale_sale_id = w.id) AS line_count,
  {wholesaleSqliteItems} AS items,
  sh.balance             AS party_balance,
  1                      AS part_order
FROM wholesale_sales w
LEFT JOIN shops sh ON sh.id = w.shop_id AND w.party_type <> 'supplier'
LEFT JOIN suppliers sp ON sp.id = w.shop_id AND w.party_type = 'supplier'
LEFT JOIN users u  ON u.id = w.created_by
WHERE DATE(w.sale_date) BETWEEN @a AND @b
  AND w.status != 'Deleted'
  AND (w.total - {wholesalePaid}) > 0.009

UNION ALL

-- A return taken off the khata, on the day of the return (owner, 2026-10-24): the udhaar it took back.
SELECT
  r.return_date, r.return_number, c.name, c.phone, c.village,
  NULL, NULL, -r.total, '{ReturnMode}', '{ReturnKind}', u.name,
  '{ReturnChannel}', r.id, (SELECT COUNT(*) FROM sale_return_items ri WHERE ri.sale_return_id = r.id), NULL,
  c.balance, 2
FROM sale_returns r
LEFT JOIN customers c ON c.id = r.customer_id
LEFT JOIN users u     ON u.id = r.created_by
WHERE DATE(r.return_date) BETWEEN @a AND @b
  AND (r.refund_mode IS NULL OR r.refund_mode <> 'Cash')
  AND r.customer_id IS NOT NULL

UNION ALL

SELECT
  r.return_date, r.return_number, COALESCE(sh.shop_name, sp.company_name), COALESCE(sh.phone, sp.phone), COALESCE(sh.area, sp.city),
  NULL, NULL, -r.total, '{ReturnMode}', '{ReturnKind}', u.name,
  '{ReturnChannel}', r.id, (SELECT COUNT(*) FROM wholesale_return_items ri WHERE ri.sale_return_id = r.id), NULL,
  sh.balance, 3
FROM wholesale_returns r
JOIN wholesale_sales ws ON ws.id = r.sale_id
LEFT JOIN shops sh ON sh.id = ws.shop_id AND ws.party_type <> 'supplier'
LEFT JOIN suppliers sp ON sp.id = ws.shop_id AND ws.party_type = 'supplier'
LEFT JOIN users u  ON u.id = r.created_by
WHERE DATE(r.return_date) BETWEEN @a AND @b
  AND (r.refund_mode IS NULL OR r.refund_mode <> 'Cash')
  AND ws.shop_id IS NOT NULL
{KhataAdjustments(session)}
{KhataOpenReturns(session)}
{KhataWholesaleOpenReturns(session)}

ORDER BY at DESC NULLS LAST, part_order NULLS FIRST, source_id NULLS FIRST", Range(from, to)));

        // SQLite rows already carry their items. Only other engines pay for the extra lookups.
        return sqlite ? entries : AttachItems(session, entries);
    }

    /// <summary>
    /// The saved bill's own lines as one piece of text — <c>"Oil 1 Ltre x1, Sugar x2"</c> — so
    /// the daybook can read what was sold in this one query instead of one lookup per row (2026-06-22 owner
    /// sale-log request). SQLite only: <c>GROUP_CONCAT</c> is not available on PostgreSQL, so there
    /// the column stays null and the items are attached afterwards in one batched lookup.
    /// </summary>
    private static string SqliteItems(string table, string key, string bill) =>
        $"(SELECT GROUP_CONCAT(i.product_name || ' x' || i.quantity, ', ') FROM {table} i WHERE i.{key} = {bill}.id)";

    // -----------------------------------------------------------------
    //  Cash & cheques taken: bills against their cash, plus recoveries
    // -----------------------------------------------------------------

    public static IReadOnlyList<DailyEntry> Receipts(DbSession session, DateOnly from, DateOnly to)
    {
        var paid = SalePaidWithBill(session);
        var wholesalePaid = WholesalePaidWithBill(session);
        // A bill appears here only while part of it is still unpaid. A bill paid in full at the
        // counter fails the first condition and never shows as a sale payment. The LEFT JOIN to
        // bank_transactions gives one row per matching 'in' posting, and posting_order keeps those
        // rows in posting order.
        var entries = DailyEntryRows.Map(session.Query($@"-- Paid at the counter against a bill.
SELECT
  s.sale_date        AS at,
  s.invoice_number   AS ref,
  c.name             AS party,
  c.phone            AS party_phone,
  c.village          AS party_place,
  s.total            AS bill_total,
  {paid}        AS amount,
  s.payment_mode     AS mode,
  'Sale payment'     AS kind,
  u.name        AS who,
  'retail'           AS channel,
  s.id               AS source_id,
  acc.bank_name      AS account_name,
  acc.account_type   AS account_kind,
  NULL               AS cheque_number,
  NULL               AS cheque_due,
  c.balance          AS party_balance,
  0                  AS part_order,
  bt.id              AS posting_order
FROM sales s
LEFT JOIN customers c ON c.id = s.customer_id
LEFT JOIN users u     ON u.id = s.created_by
LEFT JOIN bank_transactions bt
       ON bt.source_type = 'sale' AND bt.source_id = s.id
          AND bt.direction = 'in'
LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
WHERE DATE(s.sale_date) BETWEEN @a AND @b
  AND s.status != 'Deleted'
  AND (s.total - {paid}) > 0.009
  AND {paid} > 0.009
  AND NOT {FromAdvance}

UNION ALL

SELECT
  w.sale_date, w.invoice_number, COALESCE(sh.shop_name, sp.company_name), COALESCE(sh.phone, sp.phone), COALESCE(sh.area, sp.city),
  w.total, {wholesalePaid}, w.payment_mode, 'Sale payment', u.name,
  'wholesale', w.id, acc.bank_name, acc.account_type, NULL, NULL,
  sh.balance, 1, bt.id
FROM wholesale_sales w
LEFT JOIN shops sh ON sh.id = w.shop_id AND w.party_type <> 'supplier'
LEFT JOIN suppliers sp ON sp.id = w.shop_id AND w.party_type = 'supplier'
LEFT JOIN users u  ON u.id = w.created_by
LEFT JOIN bank_transactions bt
       ON bt.source_type = 'wholesale_sale' AND bt.source_id = w.id
          AND bt.direction = 'in'
LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
WHERE DATE(w.sale_date) BETWEEN @a AND @b
  AND w.status != 'Deleted'
  AND (w.total - {wholesalePaid}) > 0.009
  AND {wholesalePaid} > 0.009
  AND NOT {FromAdvance}

UNION ALL

SELECT
  l.transaction_date, l.description,
  COALESCE(lc.name, lsh.shop_name), lc.phone, lc.village,
  NULL, ABS(l.amount), l.payment_mode, 'Recovery', u.name,
  'recovery', l.id, acc.bank_name, acc.account_type, NULL, NULL,
  COALESCE(lc.balance, lsh.balance), 2, bt.id
FROM ledgers l
LEFT JOIN users u ON u.id = l.created_by
LEFT JOIN customers lc
       ON l.entity_type = 'customer' AND lc.id = l.entity_id
LEFT JOIN shops lsh
       ON l.entity_type = 'shop' AND lsh.id = l.entity_id
LEFT JOIN bank_transactions bt
       ON bt.source_type = 'recovery' AND bt.source_id = l.id
          AND bt.direction = 'in'
LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
WHERE l.transaction_type = 'Recovery'
  AND DATE(l.transaction_date) BETWEEN @a AND @b

ORDER BY at DESC NULLS LAST, part_order NULLS FIRST, source_id NULLS FIRST, posting_order NULLS FIRST", Range(from, to)));

        return entries;
    }

    // -----------------------------------------------------------------
    //  Cash paid out: supplier payments, shop expenses, bills paid in full
    // -----------------------------------------------------------------

    public static IReadOnlyList<DailyEntry> Payments(DbSession session, DateOnly from, DateOnly to)
    {
        // No fallback expression is passed, so a purchase with no ledger row reads p.paid_amount.
        // Unlike the credit list, this counts every purchase with something paid, including one
        // paid in full.
        var paidAlias = LedgerPaid("p", "purchase", "plx", "pl");
        // The supplier-payment ref is the purchase id cast to text. A payment not tied to a
        // purchase has a NULL ref.
        var entries = DailyEntryRows.Map(session.Query($@"-- Paid to a supplier against their account.
SELECT
  sp.payment_date    AS at,
  CAST(sp.purchase_id AS TEXT) AS ref,
  sup.company_name   AS party,
  sup.phone          AS party_phone,
  NULL               AS party_place,
  NULL               AS bill_total,
  sp.amount          AS amount,
  sp.payment_mode    AS mode,
  'Supplier payment' AS kind,
  u.name        AS who,
  'supplier'         AS channel,
  sp.id              AS source_id,
  acc.bank_name      AS account_name,
  acc.account_type   AS account_kind,
  sup.balance        AS party_balance,
  sp.notes           AS note,
  0                  AS part_order,
  bt.id              AS posting_order
FROM supplier_payments sp
LEFT JOIN suppliers sup ON sup.id = sp.supplier_id
LEFT JOIN users u       ON u.id = sp.created_by
LEFT JOIN bank_transactions bt
       ON bt.source_type = 'supplier_payment' AND bt.source_id = sp.id
          AND bt.direction = 'out'
LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
WHERE DATE(sp.payment_date) BETWEEN @a AND @b

UNION ALL

SELECT
  p.purchase_date, p.invoice_number, sup.company_name, sup.phone, NULL,
  p.total, {paidAlias}, p.payment_mode, 'Purchase payment',
  u.name, 'purchase', p.id,
  acc.bank_name, acc.account_type, sup.balance, NULL, 1, bt.id
FROM purchases p
LEFT JOIN suppliers sup ON sup.id = p.supplier_id
LEFT JOIN users u       ON u.id = p.created_by
LEFT JOIN bank_transactions bt
       ON bt.source_type = 'purchase' AND bt.source_id = p.id
          AND bt.direction = 'out'
LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
WHERE DATE(p.purchase_date) BETWEEN @a AND @b
  AND p.status != 'Deleted'
  AND {paidAlias} > 0.009

UNION ALL

-- Shop expenses.
SELECT
  e.expense_date, NULL, e.category, NULL, NULL,
  NULL, e.amount, e.payment_mode, 'Expense',
  u.name, 'expense', e.id,
  acc.bank_name, acc.account_type, NULL, e.description, 2, bt.id
FROM expenses e
LEFT JOIN users u ON u.id = e.created_by
LEFT JOIN bank_transactions bt
       ON bt.source_type = 'expense' AND bt.source_id = e.id
          AND bt.direction = 'out'
LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
WHERE DATE(e.expense_date) BETWEEN @a AND @b

UNION ALL

-- Cash lent to a customer who bought nothing.
SELECT
  l.transaction_date, NULL, lc.name, lc.phone, lc.village,
  NULL, ABS(l.amount), l.payment_mode, 'Cash loan',
  u.name, 'loan', l.id,
  acc.bank_name, acc.account_type, lc.balance, l.description, 3, bt.id
FROM ledgers l
LEFT JOIN users u ON u.id = l.created_by
LEFT JOIN customers lc
       ON l.entity_type = 'customer' AND lc.id = l.entity_id
LEFT JOIN bank_transactions bt
       ON bt.source_type = 'loan' AND bt.source_id = l.id
          AND bt.direction = 'out'
LEFT JOIN bank_accounts acc ON acc.id = bt.account_id
WHERE l.transaction_type = 'Loan'
  AND DATE(l.transaction_date) BETWEEN @a AND @b

ORDER BY at DESC NULLS LAST, part_order NULLS FIRST, source_id NULLS FIRST, posting_order NULLS FIRST", Range(from, to)));

        return entries;
    }

    // -----------------------------------------------------------------
    //  Party settlements — what a financial partner accepted from a customer
    // -----------------------------------------------------------------

    /// <summary>
    /// Money a financial partner paid out, read from <c>party_settlements</c>; cancelled
    /// settlements are left out.
    ///
    /// A settlement is outside the customer's ledger, so its recovery, the supplier's account and
    /// the partner's own receipt all sit there; this page is what makes those three totals agree.
    /// </summary>
    public static IReadOnlyList<DailyEntry> Settlements(DbSession session, DateOnly from, DateOnly to)
    {
        // Each NULLIF(TRIM(...), '') turns a blank ref or note into NULL. The concatenation then
        // gives NULL, and COALESCE drops that piece. Example: no supplier name, ref "  " and notes
        // "seed" give "Paid to supplier · seed". The party shown is the name saved on the
        // settlement, not the customer row's name.
        var entries = DailyEntryRows.Map(session.Query(@"SELECT
  ps.settlement_date   AS at,
  ps.settlement_number AS ref,
  ps.customer_name     AS party,
  c.phone              AS party_phone,
  c.village            AS party_place,
  NULL                 AS bill_total,
  ps.amount            AS amount,
  ps.payment_mode      AS mode,
  'Party settlement'   AS kind,
  u.name               AS who,
  'settlement'         AS channel,
  ps.id                AS source_id,
  NULL                 AS account_name,
  NULL                 AS account_kind,
  c.balance            AS party_balance,
  ('Paid to ' || COALESCE(ps.supplier_name, 'supplier')
    || COALESCE(' · Ref ' || NULLIF(TRIM(ps.transaction_ref), ''), '')
    || COALESCE(' · ' || NULLIF(TRIM(ps.notes), ''), '')) AS note
FROM party_settlements ps
LEFT JOIN customers c ON c.id = ps.customer_id
LEFT JOIN users u     ON u.id = ps.created_by
WHERE DATE(ps.settlement_date) BETWEEN @a AND @b
  AND ps.status != 'Cancelled'
ORDER BY at DESC NULLS LAST, source_id NULLS FIRST", Range(from, to)));

        return entries;
    }

    // -----------------------------------------------------------------
    //  Cheques on the page
    // -----------------------------------------------------------------

    /// <summary>
    /// Cheques on the day's cash and credit rows, keyed by what they belong to: the bill for a
    /// cheque taken against a sale, the recovery for a cheque taken against the khata (owner
    /// example, 2026-08-03).
    /// </summary>
    public static IReadOnlyDictionary<ChequeKey, ChequeNote> ChequesFor(
        DbSession session, DateOnly from, DateOnly to)
    {
        // Keyed on the day the cheque came in — its received date, or the day it was recorded when
        // that is missing — and, for a recovery, on the recovery's own day; not on the cheque's own
        // date, which is a cashing date and can be ahead of the day the money came.
        var rows = session.Query(@"SELECT CASE WHEN c.source_type = 'sale' THEN 'retail' ELSE 'wholesale' END AS channel, c.source_id AS row_id,
       c.cheque_number, c.cheque_date, c.bank_name, c.status, c.id AS cheque_id
FROM cheques c
WHERE c.source_type IN ('sale', 'wholesale_sale')
  AND c.source_id IS NOT NULL
  AND DATE(COALESCE(c.received_date, c.created_at)) BETWEEN @a AND @b

UNION ALL

SELECT 'recovery', l.id, c.cheque_number, c.cheque_date, c.bank_name, c.status, c.id
FROM cheques c
JOIN ledgers l
  ON l.transaction_type = 'Recovery'
 AND l.entity_type = c.party_type AND l.entity_id = c.party_id
 AND ABS(ABS(l.amount) - c.amount) < 0.005
 AND (l.description = ('Cheque ' || c.cheque_number)
      OR SUBSTR(l.description, 1, LENGTH(c.cheque_number) + 10) = ('Cheque ' || c.cheque_number || ' · '))
WHERE c.source_type = 'recovery'
  AND DATE(l.transaction_date) BETWEEN @a AND @b

ORDER BY cheque_id NULLS FIRST", Range(from, to));

        // Keys are channel plus row id: 'retail' or 'wholesale' with a bill id, or 'recovery' with
        // a ledger id. They match the Channel and SourceId of the entries the other lists return.
        var map = new Dictionary<ChequeKey, ChequeNote>();
        // Recovery cheques are tied to a ledger row by party and by amount within 0.005. The
        // description must also be exactly "Cheque N" or begin "Cheque N · ". The SUBSTR length is
        // 7 for "Cheque " plus 3 for " · ", plus the number's length. For cheque 123456 that is 16
        // characters, with LENGTH counting the middle dot as one.
        foreach (var r in rows)
        {
            // Later rows overwrite earlier ones under the same key. Because the query orders by
            // cheque_id ascending, the highest-id cheque is the one kept when a bill or recovery
            // has more than one.
            map[new ChequeKey(r.Text("channel")!, r.Long("row_id"))]
                = new ChequeNote(r.Text("cheque_number") ?? string.Empty, r.Text("cheque_date"), r.Text("bank_name"), r.Text("status") ?? string.Empty);
        }
        return map;
    }

    // -----------------------------------------------------------------

    public static RegisterDay Load(DbSession session, DateOnly from, DateOnly to) => new(
        From:         from,
        To:           to,
        CreditSales:  CreditSales(session, from, to),
        Received:     Receipts(session, from, to),
        PaidOut:      Payments(session, from, to),
        Settlements:  Settlements(session, from, to),
        Cheques:      ChequesFor(session, from, to));

    // Bills paid from an advance already on the khata.
    private static readonly string FromAdvance = "(payment_mode IS NOT NULL AND payment_mode = 'Advance')";

    internal static object Range(DateOnly from, DateOnly to) => new
    {
        a = DailyEntryRows.Key(from),
        b = DailyEntryRows.Key(to)
    };

    /// <summary>
    /// Fills each credit-sale entry's <c>Items</c> with its saved bill's goods — one batched
    /// lookup per channel over just the bills shown — on every engine the SQL-side aggregation
    /// cannot reach: Postgres has no <c>GROUP_CONCAT</c>. SQLite already computed it in the main
    /// query and never runs this.
    /// </summary>
    private static IReadOnlyList<DailyEntry> AttachItems(DbSession session, IReadOnlyList<DailyEntry> entries)
    {
        // Keyed by channel and bill id, because a retail and a wholesale bill can share an id.
        var items = new Dictionary<(string Channel, long BillId), List<string>>();
        foreach (var (channel, table, key) in new[]
        {
            ("retail", "sale_items", "sale_id"),
            ("wholesale", "wholesale_sale_items", "wholesale_sale_id"),
        })
        {
            // Only entries on the 'retail' and 'wholesale' channels get items. Returns and
            // adjustments carry channel 'return' or 'adjustment', so they stay without items even
            // where their source_id is a bill id.
            var ids = entries.Where(e => e.Channel == channel).Select(e => e.SourceId).Distinct().ToList();
            // Skips the query entirely when no bill on this channel is on the page.
            if (ids.Count == 0) continue;
            // ORDER BY id keeps each bill's goods in the order their lines were saved.
            foreach (var r in session.Query(
                $"SELECT {key} AS bill, product_name, quantity FROM {table} WHERE {key} IN @ids ORDER BY id",
                new { ids }))
            {
                // A line with no product name or no quantity adds nothing to the text.
                if (r.Text("product_name") is not { } name ||
                    r.Raw("quantity") is null or DBNull) continue;
                // A double quantity is formatted through SqliteText.Real. Any other value is read
                // as text.
                var quantity = r.Raw("quantity") is double d
                    ? Data.SqliteText.Real(d) // 2026-08-28: a REAL drops its .00 over the bridge too
                    : r.Text("quantity");
                var key2 = (channel, r.Long("bill"));
                if (!items.TryGetValue(key2, out var list)) items[key2] = list = [];
                list.Add(name + " x" + quantity);
            }
        }
        // Entries keep their order, and an entry whose bill has no lines comes back unchanged.
        return entries
            .Select(e => items.TryGetValue((e.Channel, e.SourceId), out var parts)
                ? e with { Items = string.Join(", ", parts) }
                : e)
            .ToList();
    }

    // ---- Convenience methods that open their own session on the database ---- //
    public RegisterDay Load(DateOnly from, DateOnly to) => _database.Read(s => Load(s, from, to));
    /// <summary>
    /// Each of these opens its own read session per call. Load(from, to) runs all five reads inside
    /// one.
    /// </summary>
    public IReadOnlyList<DailyEntry> CreditSales(DateOnly from, DateOnly to) => _database.Read(s => CreditSales(s, from, to));
    public IReadOnlyList<DailyEntry> Receipts(DateOnly from, DateOnly to) => _database.Read(s => Receipts(s, from, to));
    public IReadOnlyList<DailyEntry> Payments(DateOnly from, DateOnly to) => _database.Read(s => Payments(s, from, to));
    public IReadOnlyList<DailyEntry> Settlements(DateOnly from, DateOnly to) => _database.Read(s => Settlements(s, from, to));
    public IReadOnlyDictionary<ChequeKey, ChequeNote> ChequesFor(DateOnly from, DateOnly to) => _database.Read(s => ChequesFor(s, from, to));

}
