using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.DayBook;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// A day's Cash to Bank figure corrected (N13), but the bank entry posted for it stayed
/// at the old amount — or posted more than once, which counts as out of step too. Only the
/// day figure is authoritative, so the difference from it is what is reported.
/// </summary>
public sealed class DepositEntriesOutOfStep : BankCheckBase
{
    /// <inheritdoc/>
    public override string Code => "bank.deposit_entry_out_of_step";

    /// <inheritdoc/>
    public override string BugId => "N13";

    /// <inheritdoc/>
    public override string Title => "Cash to Bank entries that do not match the day's deposit";

    /// <inheritdoc/>
    public override string Explanation =>
        "A day's Cash to Bank figure was corrected, but the bank entry it had posted stayed at the old " +
        "amount. The account's balance is wrong by the difference. Correcting it is an Admin's audited " +
        "adjusting entry; nothing is changed automatically.";

    /// <inheritdoc/>
    protected override IReadOnlyList<BankCheckRow> Find(DbSession session)
    {
        if (!Has(session, "bank_transactions", "bank_accounts", "day_book"))
        {
            return Array.Empty<BankCheckRow>();
        }

        // Older schemas lack counter_name, so drawer-split day-book rows cannot be told apart and
        // contribute zero.
        var splitDrawers = session.ColumnExists("day_book", "counter_name");
        var drawerDays = session.TableExists("v2_drawer_days");
        var found = new List<BankCheckRow>();

        // Entries are grouped by reference, which is the day alone or "day|drawer"; more than one
        // entry in a group means a repeated posting.
        var groups = session.Query(
            "SELECT t.reference, COUNT(*) AS entries, SUM(t.amount) AS posted, MIN(t.id) AS first_id, MIN(t.txn_date) AS txn_date,\n" +
            "       MIN(a.bank_name) AS bank_name\n" +
            "FROM bank_transactions t\n" +
            "JOIN bank_accounts a ON a.id = t.account_id\n" +
            "WHERE t.source_type = 'day_book' AND t.direction = 'in'\n" +
            "GROUP BY t.reference\n" +
            "ORDER BY MIN(t.txn_date) NULLS FIRST, MIN(t.id) NULLS FIRST");

        foreach (var group in groups)
        {
            // Split at the first pipe only, so a drawer name holding a pipe stays whole.
            var parts = group.TextOrEmpty("reference").Split('|', 2);
            var day = parts[0];
            var drawer = parts.Length > 1 ? parts[1] : null;
            decimal statement;

            // A drawer's figure is its own day-book rows plus its drawer-day rows, which are
            // keyed by the drawer's id once it has any, by its name before that.
            if (drawer is not null)
            {
                var narrowed = splitDrawers
                    ? session.QuerySingleOrDefault("SELECT COALESCE(SUM(bank_deposit), 0) AS v FROM day_book WHERE book_date = @day AND counter_name = @drawer", new { day, drawer })?.Dec("v") ?? 0m
                    : 0m;

                // Drawer-day rows are matched by id only when the name parses as a drawer and a
                // row under that id exists that day; otherwise by name. E.g. drawer "3" with a row
                // keyed 3 reads by counter_id.
                var byId = drawerDays
                    && WriterDrawers.WriterOf(drawer).HasValue
                    && session.QuerySingleOrDefault(
                        "SELECT 1 AS one FROM v2_drawer_days WHERE book_date = @day AND counter_id = @drawer LIMIT 1",
                        new { day, drawer }) is not null;

                var wallet = drawerDays
                    ? session.QuerySingleOrDefault(
                        $"SELECT COALESCE(SUM(bank_deposit), 0) AS v FROM v2_drawer_days WHERE book_date = @day AND {(byId ? "counter_id" : "counter_name")} = @drawer",
                        new { day, drawer })?.Dec("v") ?? 0m
                    : 0m;

                // A drawer's banked figure is its day-book share plus its drawer-day share; either
                // is zero when its table or column is absent.
                statement = narrowed + wallet;
            }
            else
            {
                // A reference without a drawer is checked against the whole day's deposits.
                statement = session.QuerySingleOrDefault(
                    "SELECT COALESCE(SUM(bank_deposit), 0) AS v FROM day_book WHERE book_date = @day",
                    new { day })?.Dec("v") ?? 0m;
            }

            var posted = group.Dec("posted");

            // A repeated posting is reported even when the sum matches. The amount is signed:
            // posted 5000 against recorded 4500 reports +500.
            if (group.Long("entries") > 1 || Math.Abs(posted - statement) >= 0.005m)
            {
                found.Add(new(
                    "bank_transactions",
                    group.Long("first_id"),
                    group.Text("txn_date"),
                    posted - statement,
                    $"{day}{(drawer is null ? string.Empty : $" ({drawer})")}: Rs {Dec.ToInvariant(posted)} posted to {group.TextOrEmpty("bank_name")} " +
                        $"against Rs {Dec.ToInvariant(statement)} recorded as banked"));
            }
        }

        return found;
    }
}
