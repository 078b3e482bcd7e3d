using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Ledger;

/// <summary>
/// Raw snapshots of stored rows: every column by name plus the row's <c>uuid</c>,
/// with REAL values read back as exact decimals.
/// </summary>
internal static class RowSnapshots
{
    /// <summary>The row <paramref name="id"/> of <paramref name="table"/>, or null when absent.</summary>
    public static Dictionary<string, object?>? Of(DbSession session, string table, long id)
    {
        // The table name is concatenated into the SQL text rather than bound, so it must come from
        // a known table name; only the id is a parameter.
        DbRow? row = session.QuerySingleOrDefault("SELECT * FROM " + table + " WHERE id = @id", new { id });
        if (row is null)
        {
            return null;
        }

        // The uuid is set before the column loop, so a stored column named uuid replaces it.
        var snapshot = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["uuid"] = RowIdentity.For(session, table, id),
        };

        foreach (string column in row.Columns)
        {
            object? raw = row.Raw(column);
            // A REAL column comes back as a double and is converted to an exact decimal, and a
            // database null becomes a plain null; all other values pass through unchanged.
            snapshot[column] = raw switch
            {
                double real => Dec.FromReal(real),
                DBNull => null,
                _ => raw,
            };
        }

        return snapshot;
    }

    /// <summary>Snapshots of the given <c>ledgers</c> rows; missing rows are skipped.</summary>
    public static List<Dictionary<string, object?>> Ledger(DbSession session, params IEnumerable<long> ids)
        => ids.Select(id => Of(session, "ledgers", id))
              .OfType<Dictionary<string, object?>>()
              .ToList();
}
