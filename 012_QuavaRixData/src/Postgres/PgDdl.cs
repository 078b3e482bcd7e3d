using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Postgres;

/// <summary>Renders a SQLite schema on PostgreSQL. SQLite itself parses the declared schema, and
/// its catalogue is turned into Postgres's terms: column types by declared-type affinity, keys,
/// uniqueness, foreign keys with their actions, partial indexes and literal defaults, plus rowid
/// emulation for a single <c>INTEGER</c> primary key.</summary>
/// <remarks>A check, generated column, collation or non-literal default raises
/// <see cref="NotSupportedException"/> rather than rendering silently.</remarks>
public static partial class PgDdl
{
    /// <summary>The Postgres statements creating <paramref name="sqliteDdl"/>: the tables, then
    /// the indexes, then rowid emulation and foreign keys. The DDL is applied to a scratch
    /// <c>:memory:</c> SQLite connection, whose catalogue is what renders.</summary>
    public static IReadOnlyList<string> FromSqlite(string sqliteDdl)
    {
        // Null, empty or blank DDL fails here, before a scratch database is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(sqliteDdl);
        using SqliteConnection memory = new("Data Source=:memory:");
        memory.Open();
        // Running the DDL through SQLite first means a statement SQLite rejects fails here with
        // SQLite's own error.
        Exec(memory, sqliteDdl);

        List<(string Type, string Name, string Table, string? Sql)> objects = [];
        using (SqliteCommand all = memory.CreateCommand())
        {
            // Ordering by rowid keeps the declaration order, so the tables render in the order
            // they were written.
            all.CommandText = "SELECT type, name, tbl_name, sql FROM sqlite_master ORDER BY rowid";
            using SqliteDataReader r = all.ExecuteReader();
            while (r.Read()) objects.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3)));
        }

        List<string> tables = [], triggers = [];
        // SQLite's internal tables, such as sqlite_sequence created for AUTOINCREMENT, have no
        // counterpart to render.
        foreach (var m in objects.Where(static m => m.Type == "table" && !m.Name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)))
        {
            string name = m.Name, sql = m.Sql ?? string.Empty;
            var (table, attached) = Table(memory, name, sql);
            tables.Add(table);
            triggers.AddRange(attached);
        }
        // Indexes follow every table; the statements attached to the tables come last.
        IReadOnlyList<string> indexes = objects.Where(static m => m.Type == "index" && m.Sql is not null)
            .Select(m => Index(memory, m.Name, m.Table, m.Sql!)).ToList();
        // Foreign keys are added only after every table exists, so a table may reference one
        // declared later.
        return [.. tables, .. indexes, .. triggers];
    }

    /// <summary>Creates them in <paramref name="session"/>: on Postgres through it, via
    /// <see cref="FromSqlite"/>; on SQLite it is <paramref name="sqliteDdl"/> verbatim, the same
    /// statements and their errors.</summary>
    public static void Create(DbSession session, string sqliteDdl)
    {
        ArgumentNullException.ThrowIfNull(session);
        // On SQLite the DDL runs unchanged, so both engines get the same statements.
        if (session.Engine != DbEngineKind.PostgreSql) { session.Execute(sqliteDdl); return; }
        foreach (string statement in FromSqlite(sqliteDdl)) session.Execute(statement);
    }

    /// <summary>SQLite's type affinity of a declared column type.</summary>
    public static string Affinity(string declared)
    {
        string t = declared.ToUpperInvariant();
        // The order of the tests follows SQLite's affinity rules: "CHARINT" is INTEGER because the
        // INT test comes first.
        if (t.Contains("INT", StringComparison.Ordinal)) return "INTEGER";
        if (t.Contains("CHAR", StringComparison.Ordinal)
            || t.Contains("CLOB", StringComparison.Ordinal)
            || t.Contains("TEXT", StringComparison.Ordinal)) return "TEXT";
        // An empty declared type has BLOB affinity under SQLite.
        if (t.Contains("BLOB", StringComparison.Ordinal) || t.Length == 0) return "BLOB";
        if (t.Contains("REAL", StringComparison.Ordinal)
            || t.Contains("FLOA", StringComparison.Ordinal)
            || t.Contains("DOUB", StringComparison.Ordinal)) return "REAL";
        return "NUMERIC";
    }

    /// <summary>
    /// A column with no declared type has BLOB affinity but renders as text; only an explicit
    /// BLOB-like type renders as bytea.
    /// </summary>
    private static string PgType(string declared) => Affinity(declared) switch
    {
        "INTEGER" => "bigint",
        "REAL" or "NUMERIC" => "double precision",
        "TEXT" => "text",
        _ => declared.Length == 0 ? "text" : "bytea",
    };

    /// <summary>The <c>CREATE TABLE</c> statement and the statements attached to it: rowid
    /// emulation and foreign keys.</summary>
    private static (string Table, List<string> Attached) Table(SqliteConnection memory, string name, string sql)
    {
        // Checks, collations and generated columns have no PostgreSQL rule here.
        Match unsupported = Unsupported().Match(sql);
        // The regex scans the whole statement, so the same words inside a string literal also
        // raise.
        if (unsupported is not null && unsupported.Success)
            throw new NotSupportedException($"{name}: '{unsupported.Value}' has no PostgreSQL rule (POSTGRES_LOCAL_PLAN §3).");

        var columns = Rows(memory, $"PRAGMA table_xinfo({TableDigest.Quote(name)})");
        // table_xinfo, unlike table_info, also lists generated columns, with a non-zero hidden
        // value.
        if (columns.Any(c => (long)c["hidden"]! != 0))
            throw new NotSupportedException($"{name}: a generated or hidden column has no PostgreSQL rule.");

        List<string> parts = [];
        foreach (var column in columns)
        {
            string column_name = (string)column["name"]!;
            string type = PgType(column["type"] as string ?? string.Empty);
            string definition = "  " + TableDigest.Quote(column_name) + " " + type;
            if ((long)column["notnull"]! == 1) definition += " NOT NULL";
            if (column["dflt_value"] is string dflt) definition += " DEFAULT " + Default(name, column_name, dflt, type);
            parts.Add(definition);
        }

        // pk holds a column's 1-based position in the key, so ordering by it keeps the declared
        // key order.
        List<string> key = columns.Where(static c => (long)c["pk"]! > 0).OrderBy(static c => (long)c["pk"]!).Select(static c => (string)c["name"]!).ToList();
        if (key.Count > 0) parts.Add("  PRIMARY KEY (" + string.Join(", ", key.Select(TableDigest.Quote)) + ")");

        // Only constraints with origin "u" (UNIQUE in the table text) render here; CREATE UNIQUE
        // INDEX statements render with the indexes.
        foreach (var index in Rows(memory, $"PRAGMA index_list({TableDigest.Quote(name)})").Where(static i => (string)i["origin"]! == "u"))
            parts.Add("  UNIQUE (" + string.Join(", ", IndexColumns(memory, (string)index["name"]!).Select(TableDigest.Quote)) + ")");

        // A single INTEGER primary key of a rowid table is SQLite's rowid; the compat library emulates it.
        List<string> attached = [];
        // Rowid emulation requires the declared type to be exactly INTEGER; INT or BIGINT does not
        // alias rowid under SQLite.
        bool withoutRowid = WithoutRowid().IsMatch(sql);
        if (key.Count == 1 && !withoutRowid
            && string.Equals((string?)columns.Single(c => (string)c["name"]! == key[0])["type"],
                "INTEGER", StringComparison.OrdinalIgnoreCase))
            attached.Add($"SELECT sqlite_compat.add_rowid({Literal(TableDigest.Quote(name))}, {Literal(key[0])}, {(Autoincrement().IsMatch(sql) ? "true" : "false")})");

        var foreign_keys = Rows(memory, $"PRAGMA foreign_key_list({TableDigest.Quote(name)})");
        int number = 0;
        // A composite foreign key lists one row per column under the same id, ordered by seq.
        foreach (var group in foreign_keys.GroupBy(static f => (long)f["id"]!).OrderBy(static g => g.Key))
        {
            var of = group.OrderBy(static f => (long)f["seq"]!).ToList();
            string target = (string)of[0]["table"]!;
            // `to` is null for a bare REFERENCES, which then names the target's primary key.
            string columns_ = of.All(static p => p["to"] is null) ? string.Empty : " (" + string.Join(", ", of.Select(static p => TableDigest.Quote((string)p["to"]!))) + ")";
            // Constraints are named table_fk1, table_fk2 and so on, in id order within each table.
            attached.Add($"ALTER TABLE {TableDigest.Quote(name)} ADD CONSTRAINT {TableDigest.Quote($"{name}_fk{++number}")} " +
                $"FOREIGN KEY ({string.Join(", ", of.Select(static p => TableDigest.Quote((string)p["from"]!)))}) REFERENCES {TableDigest.Quote(target)}{columns_} " +
                $"ON UPDATE {of[0]["on_update"]} ON DELETE {of[0]["on_delete"]} DEFERRABLE INITIALLY IMMEDIATE");
        }

        return ($"CREATE TABLE {TableDigest.Quote(name)} (\n{string.Join(",\n", parts)}\n)", attached);
    }

    /// <summary>A partial index keeps the <c>WHERE</c> clause of the index's own text.</summary>
    private static string Index(SqliteConnection memory, string name, string table, string sql)
    {
        // The unique flag comes from index_list because the index's text alone may not show it.
        bool unique = Rows(memory, $"PRAGMA index_list({TableDigest.Quote(table)})")
            .Any(i => (string)i["name"]! == name && (long)i["unique"]! == 1);

        string condition = string.Empty;
        // The last WHERE set off by whitespace is taken, so a WHERE in an earlier quoted string or
        // name does not cut the clause short.
        Match where = LastWhere().Match(sql);
        if (where.Success) condition = sql[where.Index..];

        return $"CREATE {(unique ? "UNIQUE " : string.Empty)}INDEX {TableDigest.Quote(name)} ON {TableDigest.Quote(table)} " +
            $"({string.Join(", ", IndexColumns(memory, name).Select(TableDigest.Quote))}){condition}";
    }

    /// <summary>The indexed columns, by what <c>index_info</c> reports.</summary>
    private static List<string> IndexColumns(SqliteConnection memory, string index) =>
        Rows(memory, $"PRAGMA index_info({TableDigest.Quote(index)})").OrderBy(static r => (long)r["seqno"]!)
            .Select(r => r["name"] as string ?? throw new NotSupportedException($"Index {index} indexes an expression, which has no PostgreSQL rule here.")).ToList();

    private static string Default(string table, string column, string sqliteDefault, string pgType)
    {
        string value = sqliteDefault.Trim();
        while (value.StartsWith('(') && value.EndsWith(')')) value = value[1..^1].Trim();

        if (value.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return "NULL";
        if (QuotedLiteral().IsMatch(value))
        {
            // A quoted string on a text or bytea column is kept as written, with its quote
            // escaping.
            if (pgType is "text" or "bytea") return value;
            // A quoted default on a numeric column is its number.
            if (!double.TryParse(value[1..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                throw new NotSupportedException($"{table}.{column}: default {sqliteDefault} on a numeric column.");
            // On a numeric column '1.5' renders as 1.5, unquoted.
            return value[1..^1];
        }
        // On a text column the number 5 renders as '5', the text SQLite would store.
        if (NumberLiteral().IsMatch(value)) return pgType is "text" ? "'" + value + "'" : value;
        return value.ToUpperInvariant() switch
        {
            "CURRENT_TIMESTAMP" or "DATETIME('NOW')" => "to_char(now() AT TIME ZONE 'UTC', 'YYYY-MM-DD HH24:MI:SS')",
            "CURRENT_DATE" or "DATE('NOW')" => "to_char(now() AT TIME ZONE 'UTC', 'YYYY-MM-DD')",
            "CURRENT_TIME" => "to_char(now() AT TIME ZONE 'UTC', 'HH24:MI:SS')",
            _ => throw new NotSupportedException($"{table}.{column}: default expression {sqliteDefault} has no PostgreSQL rule."),
        };
    }

    /// <summary>
    /// Embedded single quotes are doubled: O'Hara becomes 'O''Hara'.
    /// </summary>
    private static string Literal(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    private static void Exec(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static List<Dictionary<string, object?>> Rows(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        using SqliteDataReader reader = command.ExecuteReader();
        List<Dictionary<string, object?>> rows = [];
        while (reader.Read())
        {
            Dictionary<string, object?> row = new(StringComparer.Ordinal);
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    [GeneratedRegex(@"\bAUTOINCREMENT\b", RegexOptions.IgnoreCase)] private static partial Regex Autoincrement();
    [GeneratedRegex(@"\sWHERE\s", RegexOptions.IgnoreCase | RegexOptions.RightToLeft)] private static partial Regex LastWhere();
    [GeneratedRegex(@"\bWITHOUT\s+ROWID\b", RegexOptions.IgnoreCase)] private static partial Regex WithoutRowid();
    [GeneratedRegex(@"\bCHECK\s*\(|\bCOLLATE\s+\w+|\bGENERATED\s+ALWAYS\b|\bAS\s*\(", RegexOptions.IgnoreCase)] private static partial Regex Unsupported();
    [GeneratedRegex(@"^'([^']|'')*'$")] private static partial Regex QuotedLiteral();
    [GeneratedRegex(@"^[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?$")] private static partial Regex NumberLiteral();
}
