/*
 * Reads a SQLite file through a read-only connection into one immutable description that the move
 * works from. Read takes the sqlite_master rows first, refuses views and triggers, and collects
 * AUTOINCREMENT counters. It then builds a SourceTable for each user table through ReadTable,
 * which refuses clauses, hidden columns and indexes it has no rule for. For each table it gathers
 * columns, storage-class counts, foreign keys, indexes and the row count. Tables with no primary
 * key are refused only after every table has been read.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using QuavaRix.Data;
using QuavaRix.Data.Postgres;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Migration.Move;

/// <summary>What a SQLite file holds, read once: its schema rows, its tables with
/// their columns, keys, indexes and row counts, and its AUTOINCREMENT sequences.</summary>
public sealed partial record MoveSource(long UserVersion,
    IReadOnlyList<SourceTable> Tables, IReadOnlyDictionary<string, long> Sequences,
    IReadOnlyList<MasterRow> Master)
{
    /// <summary>Opens the file for reading, and for nothing else.</summary>
    /// <remarks>
    /// <see cref="SqliteOpenMode.ReadOnly"/> has the engine refuse any write, so a
    /// migration run against the wrong file cannot alter it. No pooling: the
    /// program owns exactly one connection for its whole time.
    /// </remarks>
    public static SqliteConnection OpenReadOnly(string path)
    {
        // The builder escapes the path into the connection string.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>The rows the move carries across, summed for the report line.</summary>
    public long Rows => Tables.Sum(static t => t.Rows);

    /// <summary>Reads the file's schema and contents.</summary>
    /// <exception cref="MoveRefusedException">
    /// The database contains something the move has no rule for — a view, trigger,
    /// generated or hidden column, CHECK, foreign collation, expression index, or a
    /// table without a primary key. Refusal names what was found.
    /// </exception>
    public static MoveSource Read(SqliteConnection connection)
    {
        var master = new List<MasterRow>();
        using (var command = connection.CreateCommand())
        {
            // ORDER BY rowid keeps Master, and the table list built from it, in the order the rows
            // sit in sqlite_master.
            command.CommandText = "SELECT type, name, tbl_name, sql FROM sqlite_master ORDER BY rowid";
            using var rows = command.ExecuteReader();
            while (rows.Read())
                master.Add(new MasterRow(rows.GetString(0), rows.GetString(1), rows.GetString(2),
                    rows.IsDBNull(3) ? null : rows.GetString(3)));
        }
        // The loop throws on the first view or trigger it meets, so only that one is named.
        foreach (var m in master.Where(static m => m.Type is "view" or "trigger"))
            throw new MoveRefusedException($"The database holds a {m.Type} ({m.Name}), which the move cannot carry.");

        var sequences = new Dictionary<string, long>(StringComparer.Ordinal);
        // sqlite_sequence does not exist until some table uses AUTOINCREMENT, and querying it
        // before then would fail.
        if (master.Any(static m => m is { Type: "table", Name: "sqlite_sequence" }))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name, seq FROM sqlite_sequence";
            using var rows = command.ExecuteReader();
            while (rows.Read())
            {
                var name = rows.GetString(0);
                var seq = rows.GetInt64(1);
                // If a name appears twice, the larger value is kept: rows (t, 5) and (t, 9) give t
                // = 9.
                sequences[name] = sequences.TryGetValue(name, out var current) ? Math.Max(current, seq) : seq;
            }
        }

        // Internal tables such as sqlite_sequence are skipped whatever their case. ReadTable runs
        // during ToList, so its refusals surface here before the primary-key check.
        var tables = master
            .Where(static m => m.Type == "table" && !m.Name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase))
            .Select(row => ReadTable(connection, row, master))
            .ToList();

        // A refusal from ReadTable takes precedence over a missing key, because that check only
        // runs once all tables are built.
        foreach (var table in tables.Where(static t => t.PrimaryKey.Count == 0))
            throw new MoveRefusedException($"{table.Name} has no primary key: its rows have no order both engines share.");

        return new MoveSource(SchemaInfo.UserVersion(connection), tables, sequences, master);
    }

    /// <summary>Runs SQLite's quick check and returns its first result line.</summary>
    public static string QuickCheck(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check";
        // ExecuteScalar yields the first result row only, and "?" stands in when that value is
        // null.
        return command.ExecuteScalar()?.ToString() ?? "?";
    }

    static SourceTable ReadTable(SqliteConnection connection, MasterRow row, IReadOnlyList<MasterRow> master)
    {
        var name = row.Name;
        // With no CREATE text the regexes below see an empty string and match nothing.
        var sql = row.Sql ?? string.Empty;
        // The pattern runs over the raw CREATE text, and only the first match is named in the
        // refusal.
        if (UnsupportedClause().Match(sql) is { Success: true } clause)
            throw new MoveRefusedException(name + ": '" + clause.Value + "' has no PostgreSQL rule (POSTGRES_LOCAL_PLAN §3).");

        using (var probe = connection.CreateCommand())
        {
            probe.CommandText = "SELECT COUNT(*) FROM pragma_table_xinfo(" + Literal(name) + ") WHERE hidden <> 0";
            if ((long)probe.ExecuteScalar()! != 0)
                throw new MoveRefusedException(name + ": a generated or hidden column has no PostgreSQL rule.");
        }

        var columns = SchemaInfo.Columns(connection, name);
        // Class counts are gathered only for NUMERIC or BLOB affinity columns. Other columns get
        // GetValueOrDefault's default.
        var numeric = columns
            .Where(static c => PgDdl.Affinity(c.DeclaredType) is "NUMERIC" or "BLOB")
            .Select(static c => c.Name)
            .ToList();
        // With no such columns the query is skipped, since ClassCountsOf would otherwise build a
        // SELECT with no expressions.
        var counts = numeric.Count == 0 ? new Dictionary<string, ClassCounts>() : ClassCountsOf(connection, name, numeric);

        var cols = columns
            .Select(c => new SourceColumn(c.Name, c.DeclaredType, PgDdl.Affinity(c.DeclaredType), c.NotNull, c.DefaultValue, c.PrimaryKeyIndex, counts.GetValueOrDefault(c.Name)))
            .ToList();

        var foreignKeys = new List<SourceForeignKey>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA foreign_key_list(" + TableDigest.Quote(name) + ")";
            using var reader = command.ExecuteReader();
            var raw = new List<(int Id, int Seq, string Target, string From, string? To, string OnUpdate, string OnDelete)>();
            while (reader.Read())
                raw.Add(((int)reader.GetInt64(0), (int)reader.GetInt64(1), reader.GetString(2), reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetString(5), reader.GetString(6)));
            // Rows are grouped by constraint id and ordered by seq so composite columns pair up.
            // FOREIGN KEY(a, b) REFERENCES p(x, y) gives From [a, b] and To [x, y].
            foreach (var group in raw.GroupBy(static p => p.Id).OrderBy(static g => g.Key))
            {
                var parts = group.OrderBy(static p => p.Seq).ToList();
                foreignKeys.Add(new SourceForeignKey(group.Key, parts[0].Target,
                    parts.Select(static p => p.From).ToList(),
                    parts.Select(static p => p.To).ToList(),
                    parts[0].OnUpdate, parts[0].OnDelete));
            }
        }

        var indexes = new List<SourceIndex>();
        var indexRows = new List<(string Name, bool Unique, string Origin, bool Partial)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA index_list(" + TableDigest.Quote(name) + ")";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                indexRows.Add((reader.GetString(1), reader.GetInt64(2) == 1, reader.GetString(3), reader.GetInt64(4) == 1));
        }
        foreach (var (indexName, unique, origin, partial) in indexRows)
        {
            using var command = connection.CreateCommand();
            // key = 1 keeps only the declared key columns, dropping the trailing rowid or
            // primary-key columns that index_xinfo adds.
            command.CommandText = "SELECT seqno, name, coll, key FROM pragma_index_xinfo(" + Literal(indexName) + ") WHERE key = 1 ORDER BY seqno";
            using var reader = command.ExecuteReader();
            var parts = new List<string>();
            while (reader.Read())
            {
                // A null column name on a key row marks an expression.
                if (reader.IsDBNull(1)) throw new MoveRefusedException($"Index {indexName} on {name} indexes an expression.");
                // A null collation is let through, and any collation other than BINARY is refused.
                if (!reader.IsDBNull(2) && !string.Equals(reader.GetString(2), "BINARY", StringComparison.OrdinalIgnoreCase))
                    throw new MoveRefusedException($"Index {indexName} on {name} uses the {reader.GetString(2)} collation, which has no PostgreSQL rule.");
                parts.Add(reader.GetString(1));
            }
            // Indexes SQLite creates on its own have no CREATE text, so their Sql is null here.
            indexes.Add(new SourceIndex(indexName, unique, origin, parts, partial,
                master.FirstOrDefault(m => m.Type == "index" && m.Name == indexName)?.Sql));
        }

        long rowCount;
        using (var count = connection.CreateCommand()) { count.CommandText = "SELECT COUNT(*) FROM " + TableDigest.Quote(name); rowCount = (long)count.ExecuteScalar()!; }

        // AUTOINCREMENT and WITHOUT ROWID are detected by matching the CREATE text, not by asking
        // the engine.
        return new SourceTable(name, sql, cols, Autoincrement().IsMatch(sql), WithoutRowid().IsMatch(sql), foreignKeys, indexes, rowCount);
    }

    /// <summary>Class counts for the named columns of one table, in one statement.</summary>
    /// <remarks>
    /// TOTAL rather than SUM: over no rows it yields zero, not NULL. Text carrying a
    /// zero byte is counted apart from the text class as a whole.
    /// </remarks>
    static Dictionary<string, ClassCounts> ClassCountsOf(SqliteConnection connection, string table, IReadOnlyList<string> columns)
    {
        // Each column contributes six aggregates in a fixed order: null, integer, real, text,
        // blob, and text containing a zero byte.
        var parts = columns.SelectMany(static c =>
        {
            var q = TableDigest.Quote(c);
            return new[]
            {
                $"TOTAL({q} IS NULL)",
                $"TOTAL(typeof({q}) = 'integer')",
                $"TOTAL(typeof({q}) = 'real')",
                $"TOTAL(typeof({q}) = 'text')",
                $"TOTAL(typeof({q}) = 'blob')",
                $"TOTAL(typeof({q}) = 'text' AND instr(CAST({q} AS BLOB), x'00') > 0)",
            };
        });
        using var command = connection.CreateCommand();
        // All counts come from one scan of the table, however many columns are named.
        command.CommandText = "SELECT " + string.Join(", ", parts) + " FROM " + TableDigest.Quote(table);
        using var reader = command.ExecuteReader();
        // An aggregate query with no GROUP BY returns exactly one row, even over an empty table,
        // so one Read suffices.
        reader.Read();
        var result = new Dictionary<string, ClassCounts>(StringComparer.Ordinal);
        for (var i = 0; i < columns.Count; i++)
        {
            // TOTAL yields a real, which is truncated to long. The third column's text count (i =
            // 2, k = 3) sits at ordinal 2 * 6 + 3 = 15.
            long At(int k) => (long)reader.GetDouble(i * 6 + k);
            // The zero-byte count is a subset of the text count, not an extra class.
            result[columns[i]] = new ClassCounts(At(0), At(1), At(2), At(3), At(4), At(5));
        }
        return result;
    }

    /// <summary>A SQL string literal.</summary>
    static string Literal(string text) => "'" + text.Replace("'", "''") + "'";

    /// <summary>
    /// Word boundaries keep the pattern from matching inside longer identifiers.
    /// </summary>
    [GeneratedRegex(@"\bAUTOINCREMENT\b", RegexOptions.IgnoreCase)]
    private static partial Regex Autoincrement();

    [GeneratedRegex(@"\bWITHOUT\s+ROWID\b", RegexOptions.IgnoreCase)]
    private static partial Regex WithoutRowid();

    /// <summary>
    /// It matches CHECK, any COLLATE other than BINARY, GENERATED ALWAYS, and the short "AS (" form
    /// of a generated column.
    /// </summary>
    [GeneratedRegex(@"\bCHECK\s*\(|\bCOLLATE\s+(?!BINARY\b)\w+|\bGENERATED\s+ALWAYS\b|\bAS\s*\(", RegexOptions.IgnoreCase)]
    private static partial Regex UnsupportedClause();
}

/// <summary>The move cannot carry what the database contains.</summary>
public sealed class MoveRefusedException(string message) : Exception(message);
