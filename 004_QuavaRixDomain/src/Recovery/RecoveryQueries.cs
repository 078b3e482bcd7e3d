using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.Recovery;

/// <summary>A day's recoveries and cash loans, split into drawer cash and banked money.</summary>
public sealed record RecoveryDayTotals(decimal CashRecovery, decimal BankedRecovery, decimal CashLoans, decimal BankedLoans);

/// <summary>
/// The read side of recovery: the Recovery screen's cards, one customer's figures, the report's
/// recovered list and the day book's recovery totals. A recovery is a <c>ledgers</c> row of type
/// <c>Recovery</c> (negative: money came in), a cash loan one of type <c>Loan</c>; both are dated by
/// <c>transaction_date</c>.
/// </summary>
public static class RecoveryQueries
{
    /// <summary>The summary cards: everything owed (shops included), today's and this month's recoveries.</summary>
    public static RecoveryOverview Overview(AgroDatabase database) => database.Read(session =>
    {
        var pending = Receivables.Pending(session);
        DateTime now = session.Database.Clock.LocalNow;
        string today = now.ToDateOnly();
        string monthStart = new DateTime(now.Year, now.Month, 1).ToDateOnly();
        var row = session.QuerySingleOrDefault(
            """
            SELECT
              COALESCE(SUM(CASE WHEN DATE(transaction_date) = @today THEN ABS(amount) ELSE 0 END), 0) AS today,
              COALESCE(SUM(CASE WHEN DATE(transaction_date) BETWEEN @monthStart AND @today THEN ABS(amount) ELSE 0 END), 0) AS month
            FROM ledgers WHERE transaction_type = 'Recovery'
            """, new { today, monthStart });
        return new RecoveryOverview(pending.Total, pending.Parties, pending.FromCustomers, pending.FromShops,
            row?.Dec("today") ?? 0m, row?.Dec("month") ?? 0m);
    });

    /// <summary>One customer's credit given, money recovered, how many recoveries and the latest.</summary>
    public static CustomerRecoveryStats CustomerStats(AgroDatabase database, long customerId) => database.Read(session =>
    {
        var row = session.QuerySingleOrDefault(
            """
            SELECT
              COALESCE(SUM(CASE WHEN amount > 0 THEN amount ELSE 0 END), 0) AS credit,
              COALESCE(SUM(CASE WHEN transaction_type = 'Recovery' THEN ABS(amount) ELSE 0 END), 0) AS recovered,
              COALESCE(SUM(CASE WHEN transaction_type = 'Recovery' THEN 1 ELSE 0 END), 0) AS times,
              MAX(CASE WHEN transaction_type = 'Recovery' THEN transaction_date END) AS last
            FROM ledgers WHERE entity_type = 'customer' AND entity_id = @customerId
            """, new { customerId });
        return new CustomerRecoveryStats(row?.Dec("credit") ?? 0m, row?.Dec("recovered") ?? 0m,
            row?.Int("times") ?? 0, row?.Text("last"));
    });

    /// <summary>What each customer paid back between the two days, largest first.</summary>
    public static IReadOnlyList<RecoveredRow> RecoveredBetween(AgroDatabase database, DateTime from, DateTime to) =>
        database.Read(session => (IReadOnlyList<RecoveredRow>)session.Query(
            """
            SELECT c.name AS name, c.village AS village, SUM(ABS(l.amount)) AS amount,
                   COUNT(*) AS payments, MAX(l.transaction_date) AS last
            FROM ledgers l
            JOIN customers c ON c.id = l.entity_id
            WHERE l.entity_type = 'customer' AND l.transaction_type = 'Recovery'
              AND DATE(l.transaction_date) BETWEEN @a AND @b
            GROUP BY c.id, c.name, c.village
            ORDER BY amount DESC, c.name
            """, new { a = from.ToDateOnly(), b = to.ToDateOnly() })
            .Select(r => new RecoveredRow(r.TextOrEmpty("name"), r.TextOrEmpty("village"), r.Dec("amount"),
                r.Int("payments"), r.TextOrEmpty("last")))
            .ToList());

    /// <summary>
    /// One day's recoveries and cash loans, cash apart from banked, narrowed by
    /// <paramref name="rowFilter"/> (the day book's drawer and branch conditions on <c>id</c>).
    /// </summary>
    public static RecoveryDayTotals DayTotals(DbSession session, string dayKey, string rowFilter)
    {
        var cash = PaymentMethods.SqlIsCash("payment_mode");
        var row = session.QuerySingleOrDefault(FormattableString.Invariant($"""
            SELECT
              COALESCE(SUM(CASE WHEN transaction_type = 'Recovery' AND {cash} THEN ABS(amount) ELSE 0 END), 0) AS cash_recovery,
              COALESCE(SUM(CASE WHEN transaction_type = 'Recovery' AND NOT {cash} THEN ABS(amount) ELSE 0 END), 0) AS banked_recovery,
              COALESCE(SUM(CASE WHEN transaction_type = 'Loan' AND {cash} THEN ABS(amount) ELSE 0 END), 0) AS cash_loans,
              COALESCE(SUM(CASE WHEN transaction_type = 'Loan' AND NOT {cash} THEN ABS(amount) ELSE 0 END), 0) AS banked_loans
            FROM ledgers
            WHERE transaction_type IN ('Recovery', 'Loan') AND DATE(transaction_date) = @dayKey{rowFilter}
            """), new { dayKey });
        return new RecoveryDayTotals(row?.Dec("cash_recovery") ?? 0m, row?.Dec("banked_recovery") ?? 0m,
            row?.Dec("cash_loans") ?? 0m, row?.Dec("banked_loans") ?? 0m);
    }
}
