using QuavaRix.Data;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Backup;

/// <summary>
/// Reads a database the way restore and the auto-repair flow need to know it
/// is trustworthy: a SQLite file at all, an integrity check, no orphaned
/// references, and the tables the shop cannot run without.
/// </summary>
public static class DatabaseVerifier
{
    /// <summary>
    /// The minimum a database must have for it to be the QuavaRix one rather
    /// than just some SQLite file.
    /// </summary>
    public static readonly IReadOnlyList<string> CoreTables = ["sales", "sale_items", "products", "customers"];

    public sealed record Report(
        string Path,
        bool IsSqlite,
        string IntegrityResult,
        int ForeignKeyViolations,
        long UserVersion,
        IReadOnlyList<string> MissingCoreTables,
        IReadOnlyList<TableDigest.Result> Digests)
    {
        /// <summary>
        /// Healthy enough to work from: a foreign-key cleanup can repair what
        /// is otherwise a clean integrity check, so it is not part of this.
        /// </summary>
        public bool IsHealthy => IsSqlite
            && IntegrityResult == "ok"
            && MissingCoreTables.Count == 0;
    }

    /// <summary>
    /// Some damage does not corrupt a single SQLite page, so an ordinary
    /// integrity check reports nothing while tables have lost rows; the
    /// table digests in the report are what tell the two apart.
    /// </summary>
    public static Report Verify(string path, bool fullIntegrityCheck = false,
        params string[] skipDigestPrefixes)
    {
        if (!File.Exists(path) || !LegacyBackupFormat.LooksLikeSqlite(path))
        {
            // A file that is missing or lacks the SQLite header is reported with every core table
            // missing and no digests, so it is never healthy.
            return new Report(path, false, "not a SQLite database", 0, 0, CoreTables, []);
        }

        try
        {
            return VerifyOpen(path, fullIntegrityCheck, skipDigestPrefixes);
        }
        catch (SqliteException ex)
        {
            // Passes the header check but SQLite cannot read it; still counted as a SQLite file so
            // the message can say why.
            return new Report(path, true, "unreadable: " + ex.Message, 0, 0, CoreTables, []);
        }
    }

    private static Report VerifyOpen(string path, bool fullIntegrityCheck,
        string[] skipDigestPrefixes)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // quick_check is the faster default; the full check runs only when
        // the caller asks for it.
        var issues = Collect(connection, fullIntegrityCheck
            ? "PRAGMA integrity_check"
            : "PRAGMA quick_check");
        // Healthy only when the check returns the single line "ok"; otherwise at most the first 20
        // problem lines are joined with "; ".
        var integrity = issues is [var only] && only == "ok"
            ? "ok" : string.Join("; ", issues.Take(20));
        var foreignKeys = Collect(connection, "PRAGMA foreign_key_check");
        var tables = SchemaInfo.Tables(connection);
        var missing = CoreTables.Where(t =>
            !tables.Contains(t, StringComparer.OrdinalIgnoreCase)).ToList();
        // Digests are only computed for a database that passed the integrity
        // check: on a damaged file they would fail on top of the error
        // already reported.
        var digests = integrity == "ok"
            ? TableDigest.ComputeAll(connection, null, skipDigestPrefixes)
            : [];
        return new Report(path, true, integrity, foreignKeys.Count,
            SchemaInfo.UserVersion(connection), missing, digests);
    }

    /// <summary>
    /// Names each table whose rows or contents differ between the two
    /// reports; empty is exactly the same tables on both sides.
    /// </summary>
    public static IReadOnlyList<string> CompareDigests(
        IReadOnlyList<TableDigest.Result> expected,
        IReadOnlyList<TableDigest.Result> actual)
    {
        var differences = new List<string>();
        // Tables match by name regardless of case; two tables in actual whose names differ only by
        // case make ToDictionary throw.
        var byTable = actual.ToDictionary(d => d.Table, StringComparer.OrdinalIgnoreCase);
        // Only tables in expected are checked; a table found only in actual is not reported as a
        // difference.
        foreach (var wanted in expected)
        {
            if (!byTable.TryGetValue(wanted.Table, out var have))
            {
                differences.Add($"{wanted.Table}: missing");
            }
            else if (have.Rows != wanted.Rows)
            {
                differences.Add($"{wanted.Table}: {wanted.Rows} rows expected, {have.Rows} found");
            }
            else if (!string.Equals(have.Sha256, wanted.Sha256, StringComparison.Ordinal))
            {
                differences.Add($"{wanted.Table}: contents differ");
            }
        }
        return differences;
    }

    private static List<string> Collect(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var lines = new List<string>();
        while (reader.Read())
        {
            // A single-column row is used as is, with null becoming empty; several columns are
            // joined with "|", for example "sale_items|12|sales|0".
            lines.Add(reader.FieldCount == 1
                ? reader.GetValue(0)?.ToString() ?? string.Empty
                : string.Join("|", Enumerable.Range(0, reader.FieldCount)
                    .Select(i => reader.GetValue(i))));
        }
        return lines;
    }
}
