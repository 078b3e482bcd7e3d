using System.Data.Common;
using QuavaRix.Data;

namespace QuavaRix.Backup;

/// <summary>
/// The cheap "has anything changed?" check that lets 10-minute auto-backup skip a pointless
/// zip when nothing changed.
///
/// It is deliberately a COUNT fingerprint, not a content hash: hashing 15 MB of database
/// every ten minutes to decide whether to hash 15 MB of database is backwards. Row counts
/// per table plus the two max(updated_at) watermarks stand in for the set of changes worth
/// backing up.
/// </summary>
public static class ChangeFingerprint
{
    /// <summary>
    /// Edits to existing sales, purchases or other rows that do not change a count are not
    /// detected; only products and customers carry an updated_at watermark.
    /// </summary>
    public const string Sql = """
        SELECT
          (SELECT COUNT(*) FROM sales)      as s,
          (SELECT COUNT(*) FROM purchases)  as p,
          (SELECT COUNT(*) FROM ledgers)    as l,
          (SELECT COUNT(*) FROM expenses)   as e,
          (SELECT COUNT(*) FROM stock_movements) as m,
          (SELECT COUNT(*) FROM customers)  as c,
          (SELECT COUNT(*) FROM suppliers)  as sup,
          (SELECT COUNT(*) FROM products)   as pr,
          (SELECT COALESCE(MAX(updated_at), '') FROM products)  as pru,
          (SELECT COALESCE(MAX(updated_at), '') FROM customers) as cu
        """;

    /// <summary>
    /// local_settings is deliberately NOT in the fingerprint — legacy keeps it out because
    /// the last-backup-time write itself would make every cycle look changed.
    /// If the database cannot be read, a unique value is returned so the cycle counts as changed.
    /// </summary>
    public static string Compute(AgroDatabase database)
    {
        try
        {
            return database.Read(s =>
            {
                // The query always returns exactly one row, since every column is a scalar
                // subquery.
                var row = s.QuerySingleOrDefault(Sql);
                return string.Join(
                    '\u001F',
                    new[] { "s", "p", "l", "e", "m", "c", "sup", "pr", "pru", "cu" }.Select(c => row.Text(c)));
            });
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            // A fresh GUID never equals any previous fingerprint, so an unreadable database always
            // triggers a backup instead of being skipped.
            return "unknown:" + Guid.NewGuid().ToString("N");
        }
    }
}
