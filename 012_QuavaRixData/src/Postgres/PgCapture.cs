/*
 * Reads the cloud database catalog to describe the tables in the backend's data schema, then uses
 * that description to install capture triggers, build mirror table definitions and compute a shape
 * fingerprint. Begin turns capture on for the open transaction. Drain later reads and deletes the
 * recorded changes inside a savepoint, and Recover rolls back to that same savepoint, so Recover
 * only works after Drain has run in the same transaction. RowsById and RowByKey fetch the current
 * rows for changed ids or keys. Every statement runs through backend.Run using a command from
 * backend.Internal.
 */
using QuavaRix.Data.Mirror;
using Npgsql;
using NpgsqlTypes;

namespace QuavaRix.Data.Postgres;

/// <summary>Capture driver for the cloud database. A trigger per captured table records each row change
/// into the sqlite_row_changes table in the cloud's data schema, gated by a transaction-local setting.</summary>
internal static class PgCapture
{
    /// <summary>Describes a cloud table: its key columns and types, whether capture is installed, and its
    /// column definitions for the shape fingerprint.</summary>
    /// <param name="BlockAware">Whether the table's rowid trigger carries two arguments.</param>
    /// <param name="ColumnTypes">Column name to Postgres type.</param>
    internal sealed record TableInfo(string Name, bool HasRowid, bool Captured, IReadOnlyList<string> Keys,
        IReadOnlyList<string> KeyTypes, string Shape)
    {
        public bool BlockAware { get; init; }

        /// <summary>
        /// Defaults to an empty case-insensitive map. Describe fills it by zipping the column names
        /// with their types, both ordered by attribute number.
        /// </summary>
        public IReadOnlyDictionary<string, string> ColumnTypes { get; init; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether the table has a single rowid or bigint key.</summary>
        public bool HasIdentity => Keys.Count == 1 && (HasRowid || KeyTypes[0] == "bigint");
    }

    /// <summary>One change record from the Postgres capture trigger.</summary>
    /// <param name="Op">i, d or u.</param>
    /// <param name="Key">The changed row's key as text.</param>
    /// <param name="Old">The recorded old values as text, if any.</param>
    internal sealed record Change(long Seq, DateTime Statement, string Table, long? RowId, string? Key, char Op, string? Old = null);

    /// <summary>
    /// Describe's query uses this same name and counts a table as captured only when the trigger
    /// has exactly one argument, so a trigger with a different argument count leaves Captured
    /// false.
    /// </summary>
    public const string TriggerName = "QuavaRix capture";

    /// <summary>
    /// Drain and Recover put this name into their SQL unquoted after the quoted schema, while
    /// Exists quotes it.
    /// </summary>
    public const string ChangesTable = "sqlite_row_changes";

    /// <summary>Savepoint one drain runs inside, so a failure undoes its destructive step.</summary>
    public const string Savepoint = "quavarix_capture";

    public static List<TableInfo> Describe(PgBackend backend) => Query(backend, """
        SELECT c.relname,
               EXISTS (SELECT 1 FROM pg_catalog.pg_trigger t WHERE t.tgrelid = c.oid AND t.tgname IN ('sqlite_rowid', 'sqlite_autoincrement')),
               EXISTS (SELECT 1 FROM pg_catalog.pg_trigger t WHERE t.tgrelid = c.oid AND t.tgname = 'QuavaRix capture' AND t.tgnargs = 1),
               COALESCE((SELECT array_agg(a.attname::text ORDER BY k.n)
                           FROM pg_catalog.pg_index i
                           CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, n)
                           JOIN pg_catalog.pg_attribute a ON a.attrelid = c.oid AND a.attnum = k.attnum
                          WHERE i.indrelid = c.oid AND i.indisprimary), '{}'),
               COALESCE((SELECT array_agg(pg_catalog.format_type(a.atttypid, a.atttypmod) ORDER BY k.n)
                           FROM pg_catalog.pg_index i
                           CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, n)
                           JOIN pg_catalog.pg_attribute a ON a.attrelid = c.oid AND a.attnum = k.attnum
                          WHERE i.indrelid = c.oid AND i.indisprimary), '{}'),
               COALESCE((SELECT string_agg(a.attname || ' ' || pg_catalog.format_type(a.atttypid, a.atttypmod) || CASE WHEN a.attnotnull THEN ' NOT NULL' ELSE '' END, ', ' ORDER BY a.attnum)
                           FROM pg_catalog.pg_attribute a WHERE a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped), ''),
               EXISTS (SELECT 1 FROM pg_catalog.pg_trigger t WHERE t.tgrelid = c.oid AND t.tgname IN ('sqlite_rowid', 'sqlite_autoincrement') AND t.tgnargs = 2),
               COALESCE((SELECT array_agg(a.attname::text ORDER BY a.attnum) FROM pg_catalog.pg_attribute a WHERE a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped), '{}'),
               COALESCE((SELECT array_agg(pg_catalog.format_type(a.atttypid, a.atttypmod) ORDER BY a.attnum) FROM pg_catalog.pg_attribute a WHERE a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped), '{}')
          FROM pg_catalog.pg_class c
         WHERE c.relnamespace = (SELECT n.oid FROM pg_catalog.pg_namespace n WHERE n.nspname = @schema) AND c.relkind IN ('r', 'p')
         ORDER BY c.relname
        """,
        r => new TableInfo(r.GetString(0), r.GetBoolean(1), r.GetBoolean(2),
            r.GetFieldValue<string[]>(3), r.GetFieldValue<string[]>(4), r.GetString(5))
        {
            BlockAware = r.GetBoolean(6),
            ColumnTypes = r.GetFieldValue<string[]>(7).Zip(r.GetFieldValue<string[]>(8))
                .ToDictionary(p => p.First, p => p.Second, StringComparer.OrdinalIgnoreCase),
        });

    /// <summary>
    /// Describes the schema and keeps only the tables that MirrorRows.IsMirrored accepts.
    /// </summary>
    public static IReadOnlyDictionary<string, MirrorTable> Tables(PgBackend backend) => Mirrored(Describe(backend));

    internal static SortedDictionary<string, MirrorTable> Mirrored(IEnumerable<TableInfo> tables,
        Func<string, bool>? captured = null)
    {
        captured ??= MirrorRows.IsMirrored;
        var all = new SortedDictionary<string, MirrorTable>(StringComparer.OrdinalIgnoreCase);
        // Identity tables map to their single key as the id column with no key list; all others
        // get a null id column and the full key list. Names that differ only in case share one
        // entry, and the later table wins.
        foreach (var table in tables.Where(t => captured(t.Name)))
            all[table.Name] = table.HasIdentity
                ? new MirrorTable(table.Name, table.Keys[0], Array.Empty<string>())
                : new MirrorTable(table.Name, null, table.Keys);
        return all;
    }

    public static string? Version(PgBackend backend) =>
        Scalar(backend, "SELECT sqlite_compat.schema_version(@schema)");

    /// <summary>Installs capture on every captured table not yet carrying it, plus the change table.</summary>
    public static int Install(PgBackend backend, IEnumerable<TableInfo> tables, Func<string, bool>? captured = null)
    {
        captured ??= MirrorRows.IsMirrored;
        var added = 0;
        // Skips tables filtered out and tables whose Captured flag is already set, so calling this
        // again adds nothing for those tables.
        foreach (var table in tables.Where(t => captured(t.Name) && !t.Captured))
        {
            // The throw does not undo capture already added to earlier tables in this call, and it
            // skips the change-table step.
            if (table.Keys.Count == 0)
                throw new InvalidOperationException(
                    $"The table '{table.Name}' has no primary key, so its changes cannot be captured for the cloud.");
            backend.Run("add_capture", () =>
            {
                using var command = backend.Internal("SELECT sqlite_compat.add_capture(@table::regclass, @keys, @identity)");
                // Sends the schema and table as quoted text cast to regclass, so mixed-case names
                // resolve exactly.
                command.Parameters.Add(new NpgsqlParameter("table", NpgsqlDbType.Text)
                    { Value = Quote(backend.DataSchema) + "." + Quote(table.Name) });
                command.Parameters.Add(new NpgsqlParameter("keys", NpgsqlDbType.Array | NpgsqlDbType.Text)
                    { Value = table.Keys.ToArray() });
                command.Parameters.Add(new NpgsqlParameter("identity", NpgsqlDbType.Boolean) { Value = table.HasIdentity });
                return command.ExecuteScalar();
            });
            added++;
        }
        // Also runs when nothing new was added but the change table is missing, so a dropped
        // change table is recreated.
        if (added > 0 || !Exists(backend, ChangesTable))
            backend.Run("add_row_changes", () =>
            {
                using var command = backend.Internal("SELECT sqlite_compat.add_row_changes(@schema)");
                command.Parameters.Add(new NpgsqlParameter("schema", NpgsqlDbType.Text) { Value = backend.DataSchema });
                return command.ExecuteScalar();
            });
        return added;
    }

    /// <summary>Enables capture for the open transaction and returns the schema version read inside it.</summary>
    public static string Begin(PgBackend backend, bool beforeImages = false)
    {
        // The third argument true makes the setting local to the current transaction, so this
        // needs an open transaction and the setting lapses at its end. The value is 'v2' when
        // beforeImages is set and 'on' otherwise.
        var sql = beforeImages
            ? "SELECT set_config('quavarix.capture', 'v2', true), sqlite_compat.schema_version(@schema)"
            : "SELECT set_config('quavarix.capture', 'on', true), sqlite_compat.schema_version(@schema)";
        return backend.Run(sql, () =>
        {
            using var command = backend.Internal(sql);
            command.Parameters.Add(new NpgsqlParameter("schema", NpgsqlDbType.Text) { Value = backend.DataSchema });
            using var reader = command.ExecuteReader();
            // Reads the single result row. Column 0, the set_config echo, is ignored and column 1
            // is the version.
            reader.Read();
            return reader.GetString(1);
        });
    }

    /// <summary>Inside a savepoint and with capture muted, reads and empties the change table in one
    /// `DELETE ... RETURNING`; returns the changes in sequence order together with the schema version.</summary>
    public static (List<Change> Changes, string Version) Drain(PgBackend backend)
    {
        // Three statements in one command. The savepoint comes first so Recover can undo the
        // DELETE. Capture is set to 'off' for the rest of the transaction, unless Begin runs
        // again.
        var sql = $"""
            SAVEPOINT {Savepoint};
            SELECT set_config('quavarix.capture', 'off', true), sqlite_compat.schema_version(@schema);
            DELETE FROM {Quote(backend.DataSchema)}.{ChangesTable} RETURNING seq, stmt, tbl, rid, rkey::text, op::text, old::text
            """;
        return backend.Run(sql, () =>
        {
            using var command = backend.Internal(sql);
            command.Parameters.Add(new NpgsqlParameter("schema", NpgsqlDbType.Text) { Value = backend.DataSchema });
            using var reader = command.ExecuteReader();
            // The SAVEPOINT result has no columns, so this advances to the first result set that
            // has columns, which is the version SELECT.
            do { } while (reader.FieldCount == 0 && reader.NextResult());
            reader.Read();
            var version = reader.GetString(1);
            // Moves on to the rows returned by the DELETE.
            reader.NextResult();
            var output = new List<Change>();
            while (reader.Read())
                output.Add(new Change(reader.GetInt64(0), reader.GetDateTime(1), reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetInt64(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.GetString(5)[0], reader.IsDBNull(6) ? null : reader.GetString(6)));
            // DELETE ... RETURNING gives no promised order, so rows returned as seq 7, 3, 5 are
            // sorted to 3, 5, 7.
            output.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            return (output, version);
        });
    }

    /// <summary>Rolls back to the drain's savepoint, mutes capture and empties the change table if it exists.</summary>
    public static void Recover(PgBackend backend)
    {
        // Rolling back to the savepoint restores the deleted change rows and also reverts the
        // 'off' setting made after it. That is why capture is muted again before the rows are
        // deleted for good. The DO block swallows undefined_table, so a missing change table does
        // not fail the statement.
        var sql = $"""
            ROLLBACK TO SAVEPOINT {Savepoint};
            SELECT set_config('quavarix.capture', 'off', true);
            DO $$ BEGIN DELETE FROM {Quote(backend.DataSchema)}.{ChangesTable}; EXCEPTION WHEN undefined_table THEN NULL; END $$
            """;
        backend.Run(sql, () => { using var command = backend.Internal(sql); return command.ExecuteNonQuery(); });
    }

    public static Dictionary<long, ValuesMirrorRow> RowsById(PgBackend backend, MirrorTable table,
        IReadOnlyCollection<long> ids)
    {
        // Needs a non-null IdColumn, which Mirrored sets only for identity tables. An empty id
        // list matches no rows and gives an empty dictionary.
        var sql = $"SELECT * FROM {Quote(backend.DataSchema)}.{Quote(table.Name)} WHERE {Quote(table.IdColumn!)} = ANY(@ids)";
        return backend.Run(sql, () =>
        {
            using var command = backend.Internal(sql);
            command.Parameters.Add(new NpgsqlParameter("ids", NpgsqlDbType.Array | NpgsqlDbType.Bigint)
                { Value = ids.ToArray() });
            var output = new Dictionary<long, ValuesMirrorRow>();
            foreach (var row in Read(command))
                output[(long)row.GetValue(row.GetOrdinal(table.IdColumn!))] = row;
            return output;
        });
    }

    public static ValuesMirrorRow? RowByKey(PgBackend backend, MirrorTable table, IReadOnlyList<object> key)
    {
        // Pairs key values with KeyColumns by position: columns a and b give a = @k0 AND b = @k1,
        // with both names quoted.
        var predicate = string.Join(" AND ", table.KeyColumns.Select((c, i) => $"{Quote(c)} = @k{i}"));
        var sql = $"SELECT * FROM {Quote(backend.DataSchema)}.{Quote(table.Name)} WHERE {predicate}";
        return backend.Run(sql, () =>
        {
            using var command = backend.Internal(sql);
            for (var i = 0; i < key.Count; i++)
                command.Parameters.Add(PgParameters.Create("k" + i, key[i]));
            // Read loads every matching row; only the first is returned, or null when none match.
            return Read(command).FirstOrDefault();
        });
    }

    private static List<ValuesMirrorRow> Read(NpgsqlCommand command)
    {
        using var reader = command.ExecuteReader();
        // Column names are read once and the same array is shared by every row, while each row
        // gets its own values array.
        var names = new string[reader.FieldCount];
        for (var i = 0; i < names.Length; i++) names[i] = reader.GetName(i);
        var output = new List<ValuesMirrorRow>();
        while (reader.Read())
        {
            var values = new object?[names.Length];
            // Each value is converted by PgValues.ToStorageClass before it is stored.
            for (var i = 0; i < values.Length; i++) values[i] = PgValues.ToStorageClass(reader.GetValue(i));
            output.Add(new ValuesMirrorRow(names, values));
        }
        return output;
    }

    /// <summary>
    /// to_regclass yields NULL for a missing table instead of raising an error, and the yes or no
    /// text fits Scalar's string result.
    /// </summary>
    private static bool Exists(PgBackend backend, string table) =>
        Scalar(backend, "SELECT CASE WHEN to_regclass(@qualified) IS NULL THEN 'no' ELSE 'yes' END",
            ("qualified", Quote(backend.DataSchema) + "." + Quote(table))) == "yes";

    private static string? Scalar(PgBackend backend, string sql, params (string Name, object? Value)[] parameters) =>
        backend.Run(sql, () =>
        {
            using var command = backend.Internal(sql, parameters);
            if (sql.Contains("@schema", StringComparison.Ordinal))
                command.Parameters.Add(new NpgsqlParameter("schema", NpgsqlDbType.Text) { Value = backend.DataSchema });
            return (string?)command.ExecuteScalar();
        });

    private static List<T> Query<T>(PgBackend backend, string sql, Func<NpgsqlDataReader, T> row) =>
        backend.Run(sql, () =>
        {
            using var command = backend.Internal(sql);
            // Always binds @schema, which Describe's query requires.
            command.Parameters.Add(new NpgsqlParameter("schema", NpgsqlDbType.Text) { Value = backend.DataSchema });
            using var reader = command.ExecuteReader();
            var output = new List<T>();
            while (reader.Read()) output.Add(row(reader));
            return output;
        });

    internal static string Quote(string name) => TableDigest.Quote(name);

    /// <summary>The shape fingerprint: one line per captured table with its name, keys and column
    /// definitions, ordered by name.</summary>
    public static string Signature(IEnumerable<TableInfo> tables, Func<string, bool>? captured = null)
    {
        captured ??= MirrorRows.IsMirrored;
        var text = new System.Text.StringBuilder();
        // Orders by ordinal name comparison, unlike Mirrored's case-insensitive map. A line reads
        // like "items:id:id bigint NOT NULL, name text" followed by a newline, and the result is
        // empty when no table passes the filter.
        foreach (var table in tables.Where(t => captured(t.Name)).OrderBy(t => t.Name, StringComparer.Ordinal))
            text.Append(table.Name).Append(':').Append(string.Join(",", table.Keys)).Append(':').Append(table.Shape).Append('\n');
        return text.ToString();
    }
}
