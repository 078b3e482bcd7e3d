/*
 * Adds up the positive balances of active customers and of active shops, and counts the parties
 * holding them. It returns both parts, their total and the count. The database overload hands the
 * session-based overload to database.Read.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.Recovery;

/// <summary>total of money to receive: the positive balances of active customers plus those of active shops</summary>
public static class Receivables
{
    public static ReceivablesTotal Pending(DbSession session)
    {
        var (fromCustomers, customers) = Read(session, "customers");
        var (fromShops, shops) = Read(session, "shops");
        return new ReceivablesTotal(
            Total: fromCustomers + fromShops,
            Parties: customers + shops,
            FromCustomers: fromCustomers,
            FromShops: fromShops);
    }

    public static ReceivablesTotal Pending(AgroDatabase database) => database.Read(Pending);

    private static (decimal Balance, int Parties) Read(DbSession session, string table)
    {
        // A missing table adds nothing and gives (0, 0) instead of a failing query.
        if (!session.TableExists(table)) return (0m, 0);
        var row = session.QuerySingleOrDefault(
            "SELECT COALESCE(SUM(balance), 0) AS t, COUNT(*) AS n FROM " + table + " WHERE balance > 0 AND is_active = 1");
        return (row?.Dec("t") ?? 0m, row?.Int("n") ?? 0);
    }
}
