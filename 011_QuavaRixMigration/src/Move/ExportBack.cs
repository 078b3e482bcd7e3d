/*
 * Rebuilds a SQLite file from a PostgreSQL schema that holds a moved shop database, reading
 * everything inside one read-only repeatable-read snapshot. Write reads the recorded master rows,
 * exceptions, live column lists and user_version. It then creates each table from its recorded
 * SQL, fills it through CopyTable, adds indexes, triggers, views and sqlite_sequence, commits and
 * sets user_version. Check reopens the file and compares it with the same snapshot; any failure
 * deletes the file and its journal. RestoreLegacyFile runs Write under a temporary name beside the
 * legacy path, renames any existing file and journal aside to a name from Free, then moves the
 * staged file into place.
 */
using System.Data;
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Migration.Move;

/// <summary>
/// Turns a moved shop database back into the SQLite file <c>1.x</c> opens.
/// </summary>
/// <remarks>
/// The schema is copied from <c>sqlite_move_master</c> verbatim, the same text the
/// migrator read, so the restored file is the one the old build created. Rows are copied
/// in primary-key order with the source's storage classes; an exception recorded by the
/// migrator is written back as the value it stands for (<see cref="MoveVerifier.Original"/>).
/// <c>sqlite_sequence</c> and <c>user_version</c> are restored, and each table's row count
/// and content hash must equal what PostgreSQL holds.
/// </remarks>
public static class ExportBack
{
    /// <summary>
    /// Tables counts exported tables and Rows the rows CopyTable copied; Skipped holds one reason
    /// string per table left out; MovedAside stays null from Write and is set by RestoreLegacyFile
    /// only when a file occupied the path.
    /// </summary>
    public sealed record Result(
        string Path,
        int Tables,
        long Rows,
        IReadOnlyList<string> Skipped,
        string? MovedAside);

    public static Result Write(PostgreSqlTarget target, string sqlitePath)
    {
        ArgumentNullException.ThrowIfNull(target);

        // The check comes before the try block, so the cleanup in the catch can only delete a file
        // this call created itself.
        if (File.Exists(sqlitePath))
        {
            throw new IOException(sqlitePath + " exists: the export never overwrites a file.");
        }

        using NpgsqlConnection pg = PostgresMove.Open(target);
        using NpgsqlTransaction snapshot = pg.BeginTransaction(IsolationLevel.RepeatableRead);
        // Every later query, including those in Check, runs in this snapshot, so the copy and its
        // verification see the same data even if the shop keeps writing meanwhile.
        PostgresMove.Exec(pg, snapshot, "SET TRANSACTION READ ONLY", []);

        string schema = PostgresMove.Q(target.Schema);
        // An empty state means no move was recorded; the state also supplies user_version when the
        // header row is absent.
        IReadOnlyDictionary<string, string> state = MoveStore.ReadState(pg, target.Schema, snapshot);
        if (state.Count == 0)
        {
            throw new InvalidOperationException(
                "The target holds no moved shop database: there is nothing to export.");
        }

        // Ordered by seq, so statements replay in the order they were recorded.
        var master = pg.Query<MasterRow>(
            $"SELECT type AS Type, name AS Name, tbl_name AS TblName, sql AS Sql FROM {schema}.sqlite_move_master ORDER BY seq",
            transaction: snapshot).ToList();

        // The sqlite_header row wins; when it is missing, ExecuteScalar yields null and the
        // state's user_version entry is parsed instead.
        long userVersion = pg.ExecuteScalar<long?>(
            $"SELECT value FROM {schema}.sqlite_header WHERE field = 'user_version'",
            transaction: snapshot) ?? long.Parse(state["user_version"], CultureInfo.InvariantCulture);

        // Grouped by table, so a table without exceptions looks up an empty sequence and later
        // becomes an empty dictionary.
        var exceptions = pg.Query<(string Tbl, string Pk, string Col, string StorageClass, byte[] Raw)>(
                $"SELECT tbl, pk, col, storage_class, raw FROM {schema}.sqlite_move_exceptions", transaction: snapshot)
            .ToLookup(e => e.Tbl, StringComparer.Ordinal);

        // Live column lists per table, in column order, leaving out the sqlite_-prefixed
        // bookkeeping tables; names compare ordinally, so a case difference counts as another
        // table.
        var pgColumns = pg.Query<(string Table, string Column)>(
                """
                SELECT table_name, column_name FROM information_schema.columns
                WHERE table_schema = @schema ORDER BY table_name, ordinal_position
                """, new { schema = target.Schema }, snapshot)
            .Where(c => !c.Table.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c.Table, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Column).ToList(), StringComparer.Ordinal);

        // SQLite's own sqlite_ tables are left out because SQLite creates them itself, for example
        // sqlite_sequence when an AUTOINCREMENT table is created.
        var tables = master
            .Where(m => m.Type == "table" && m.Sql is not null
                        && !m.Name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // A table the shop created after the move was never 1.x's.
        var skipped = new List<string>(
            pgColumns.Keys.Except(tables.Select(m => m.Name), StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .Select(t => t + ": created after the move; 1.x does not know it"));
        // Such a table is also filtered out of the copy loop below.
        skipped.AddRange(tables.Where(m => !pgColumns.ContainsKey(m.Name))
            .Select(m => m.Name + ": dropped since the move"));

        // GetFullPath gives a bare file name a directory, so GetDirectoryName has something to
        // return.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sqlitePath))!);
        var exported = new List<string>();
        long rows = 0;

        try
        {
            // Without pooling, disposing closes the file handle, so Check, the catch cleanup and
            // RestoreLegacyFile's File.Move find the file released.
            using (var file = new SqliteConnection(
                new SqliteConnectionStringBuilder { DataSource = sqlitePath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()))
            {
                file.Open();
                // DELETE journaling leaves no -wal or -shm files beside the export. With foreign
                // keys off, rows can be inserted table by table regardless of references between
                // tables.
                Run(file, null, "PRAGMA journal_mode = DELETE; PRAGMA foreign_keys = OFF;");

                using SqliteTransaction tx = file.BeginTransaction();
                // Columns are compared as sorted sets, so a difference in column order alone does
                // not fail the export.
                foreach (MasterRow m in tables.Where(m => pgColumns.ContainsKey(m.Name)))
                {
                    Run(file, tx, m.Sql!);

                    var fileColumns = SchemaInfo.Columns(file, m.Name, tx).Select(c => c.Name).ToList();

                    // A table whose columns no longer match fails the export, unless it is a
                    // 2.0 table, which 1.x does not read and which is dropped.
                    if (!fileColumns.Order(StringComparer.Ordinal).SequenceEqual(pgColumns[m.Name].Order(StringComparer.Ordinal), StringComparer.Ordinal))
                    {
                        if (!m.Name.StartsWith("v2_", StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(
                                $"{m.Name}: its columns in PostgreSQL ({string.Join(", ", pgColumns[m.Name])}) "
                                + $"are not the ones 1.x created ({string.Join(", ", fileColumns)}).");
                        }

                        // The drop runs in the same transaction, so the file keeps no empty v2_
                        // table.
                        Run(file, tx, "DROP TABLE " + TableDigest.Quote(m.Name));
                        skipped.Add(m.Name + ": its columns changed after the move; 1.x does not read it");
                        continue;
                    }

                    // The table's exceptions are keyed by primary-key text and column, the lookup
                    // CopyTable uses per cell.
                    rows += CopyTable(pg, snapshot, target.Schema, file, tx, m.Name, exceptions[m.Name]
                        .ToDictionary(e => (e.Pk, e.Col), e => (e.StorageClass, e.Raw)));
                    exported.Add(m.Name);
                }

                // Indexes, triggers and views are restored only for tables that were copied.
                foreach (MasterRow m in master.Where(m =>
                             m.Type is "index" or "trigger" or "view" && m.Sql is not null
                             && exported.Contains(m.TblName, StringComparer.Ordinal)))
                {
                    // These run after all rows are in place, so indexes are built over the full
                    // data and triggers do not fire on the copy inserts.
                    Run(file, tx, m.Sql!);
                }

                // The table exists only if some created table uses AUTOINCREMENT. Rows the inserts
                // left in it are replaced by PostgreSQL's copy, and to_regclass returning null
                // leaves it empty.
                if (SchemaInfo.TableExists(file, "sqlite_sequence", tx))
                {
                    Run(file, tx, "DELETE FROM sqlite_sequence");
                    IEnumerable<(string Name, long Seq)> sequences = pg.ExecuteScalar<bool>(
                        "SELECT to_regclass(@t) IS NOT NULL", new { t = schema + ".sqlite_sequence" }, snapshot)
                        ? pg.Query<(string Name, long Seq)>($"SELECT name, seq FROM {schema}.sqlite_sequence", transaction: snapshot)
                        : [];
                    foreach ((string name, long seq) in sequences)
                    {
                        using var cmd = new SqliteCommand("INSERT INTO sqlite_sequence (name, seq) VALUES ($n, $s)", file, tx);
                        cmd.Parameters.AddWithValue("$n", name);
                        cmd.Parameters.AddWithValue("$s", seq);
                        cmd.ExecuteNonQuery();
                    }
                }

                // user_version is set after the commit as its own statement, still before the
                // connection closes.
                tx.Commit();
                Run(file, null, "PRAGMA user_version = " + userVersion.ToString(CultureInfo.InvariantCulture));
            }

            // Check reads the closed file from the same snapshot; the read-only transaction is
            // committed only once it passes.
            Check(pg, snapshot, target.Schema, sqlitePath, exported, exceptions, userVersion);
            snapshot.Commit();
        }
        catch
        {
            // Pools are cleared so no pooled handle keeps the file open. TryDelete swallows its
            // own errors, so the rethrown exception is the original one.
            SqliteConnection.ClearAllPools();
            TryDelete(sqlitePath);
            TryDelete(sqlitePath + "-journal");
            throw;
        }

        return new Result(sqlitePath, exported.Count, rows, skipped, null);
    }

    /// <summary>
    /// Restores the legacy file's content from PostgreSQL. The file that occupied the path
    /// is first renamed aside, never overwritten — an operations mistake must not destroy
    /// 1.x's own original.
    /// </summary>
    public static Result RestoreLegacyFile(PostgreSqlTarget target, string? path = null, IClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(target);

        // An explicit path wins over the recorded legacy_path; if both are missing or empty,
        // nothing is written.
        string? named = path ?? MoveStore.ReadState(target).GetValueOrDefault("legacy_path");
        if (string.IsNullOrEmpty(named))
        {
            throw new InvalidOperationException(
                "The move recorded no legacy file path; name the file to restore.");
        }

        clock ??= SystemClock.Instance;
        // An injected clock fixes the stamp, which is local time to the second, shared by the
        // staged and moved-aside names.
        string stamp = clock.LocalNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        string directory = Path.GetDirectoryName(Path.GetFullPath(named))!;
        string stem = Path.GetFileNameWithoutExtension(named);

        // The fresh file is built beside the legacy path and verified there before anything
        // is displaced: the restore either leaves a complete, checked file or one untouched.
        string staged = Path.Combine(directory, stem + ".export-" + stamp + ".tmp");
        // Write refuses a staged path that already exists and deletes its own output on failure,
        // so nothing next to the legacy file changes unless verification passed.
        Result result = Write(target, staged);

        string? movedAside = null;
        if (File.Exists(named))
        {
            // Free avoids clobbering an earlier backup. The -journal moves with the file so that
            // SQLite does not pair it with the newly placed database.
            movedAside = Free(Path.Combine(directory, stem + ".before-export-" + stamp + Path.GetExtension(named)));
            SqliteConnection.ClearAllPools();
            File.Move(named, movedAside);
            if (File.Exists(named + "-journal"))
            {
                File.Move(named + "-journal", movedAside + "-journal");
            }
        }

        // File.Move does not overwrite; the target path was freed just above.
        File.Move(staged, named);
        return result with { Path = named, MovedAside = movedAside };
    }

    /// <summary>
    /// Each candidate is built from the original path, so suffixes do not pile up: shop.db, then
    /// shop-2.db, then shop-3.db, until a name is free.
    /// </summary>
    internal static string Free(string path)
    {
        string candidate = path;
        for (int n = 2; File.Exists(candidate); n++)
        {
            candidate = Path.Combine(
                Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)}-{n}{Path.GetExtension(path)}");
        }

        return candidate;
    }

    /// <summary>
    /// Column names come from the freshly created SQLite table, so the PostgreSQL SELECT and the
    /// INSERT use the same list and positions. Rows are ordered by primary-key columns in key
    /// order, or by every column when there is no key, and inserted one at a time through one
    /// reused command.
    /// </summary>
    private static long CopyTable(
        NpgsqlConnection pg, NpgsqlTransaction snapshot, string schema, SqliteConnection sqlite,
        SqliteTransaction tx, string table, IReadOnlyDictionary<(string Pk, string Col), (string StorageClass, byte[] Raw)> exceptions)
    {
        IReadOnlyList<SchemaInfo.Column> columns = SchemaInfo.Columns(sqlite, table, tx);
        var names = columns.Select(c => c.Name).ToList();
        var pk = columns.Where(c => c.PrimaryKeyIndex > 0).OrderBy(c => c.PrimaryKeyIndex).Select(c => c.Name).ToList();
        var order = pk.Count > 0 ? pk : names;

        using var select = new NpgsqlCommand(
            $"SELECT {string.Join(", ", names.Select(TableDigest.Quote))} FROM {PostgresMove.Q(schema)}.{TableDigest.Quote(table)} " +
            $"ORDER BY {string.Join(", ", order.Select(TableDigest.Quote))}", pg, snapshot);

        using NpgsqlDataReader reader = select.ExecuteReader();
        using var insert = sqlite.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText =
            $"INSERT INTO {TableDigest.Quote(table)} ({string.Join(", ", names.Select(TableDigest.Quote))}) " +
            $"VALUES ({string.Join(", ", names.Select((_, i) => "$p" + i.ToString(CultureInfo.InvariantCulture)))})";
        // The parameters are created once; each row only resets their type and value.
        SqliteParameter[] parameters = names.Select((_, i) =>
            insert.Parameters.Add("$p" + i.ToString(CultureInfo.InvariantCulture), SqliteType.Text)).ToArray();
        // Positions of the key columns within a row; the array is empty for a table without a
        // declared primary key.
        int[] pkPositions = pk.Select(p => names.IndexOf(p)).ToArray();

        long count = 0;
        while (reader.Read())
        {
            var values = new object?[names.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            // The key text is built only when the table has exceptions at all.
            string? key = exceptions.Count > 0
                ? PostgresMove.PkText(pkPositions.Select(k => values[k]))
                : null;

            for (int i = 0; i < values.Length; i++)
            {
                object? value = values[i];
                // A recorded exception replaces PostgreSQL's value with the one
                // MoveVerifier.Original rebuilds from its storage class and raw bytes.
                if (key is not null && exceptions.TryGetValue((key, names[i]), out (string StorageClass, byte[] Raw) exception))
                {
                    value = MoveVerifier.Original(exception.StorageClass, exception.Raw);
                }

                // The value's CLR type picks the storage class: null as NULL, long as INTEGER,
                // double as REAL, byte[] as BLOB and string as TEXT. Any other type, such as an
                // int or decimal from the reader, throws and names the table and column.
                SqliteParameter parameter = parameters[i];
                (parameter.SqliteType, parameter.Value) = value switch
                {
                    null => (SqliteType.Text, (object)DBNull.Value),
                    long l => (SqliteType.Integer, (object)l),
                    double d => (SqliteType.Real, (object)d),
                    byte[] b => (SqliteType.Blob, (object)b),
                    string s => (SqliteType.Text, (object)s),
                    var other => throw new InvalidOperationException(
                        $"{table}.{names[i]}: a {other.GetType().Name} is no storage class."),
                };
            }

            insert.ExecuteNonQuery();
            count++;
        }

        return count;
    }

    /// <summary>
    /// What 1.x is about to open must be what PostgreSQL holds, read back the way 1.x
    /// will read it, every exception verbatim.
    /// </summary>
    private static void Check(
        NpgsqlConnection pg, NpgsqlTransaction snapshot, string schema, string sqlitePath,
        IReadOnlyList<string> exported, ILookup<string, (string Tbl, string Pk, string Col, string StorageClass, byte[] Raw)> exceptions,
        long userVersion)
    {
        using SqliteConnection file = MoveSource.OpenReadOnly(sqlitePath);

        string integrity = file.ExecuteScalar<string>("PRAGMA integrity_check")!;
        if (integrity != "ok")
        {
            throw new InvalidOperationException("The exported file fails its integrity check (" + integrity + ").");
        }

        // The file is read back through MoveSource.Read, and only exported tables are compared.
        MoveSource restored = MoveSource.Read(file);

        var mismatches = new List<string>();
        foreach (SourceTable table in restored.Tables.Where(t => exported.Contains(t.Name, StringComparer.Ordinal)))
        {
            // Both the row count and the SHA-256 digest must match; the message adds "content
            // differs" only when the hashes differ.
            TableDigest.Result there = TableDigest.Compute(file, table.Name);
            TableDigest.Result here = MoveVerifier.PgDigest(pg, snapshot, schema, table,
                exceptions[table.Name].ToDictionary(e => (e.Pk, e.Col), e => (e.StorageClass, e.Raw)));

            if (there.Rows != here.Rows || there.Sha256 != here.Sha256)
            {
                mismatches.Add($"{table.Name}: {there.Rows} rows in the file, {here.Rows} in PostgreSQL"
                    + (there.Sha256 == here.Sha256 ? string.Empty : ", content differs"));
            }
        }

        if (restored.Master.Any(m => m.Name == "sqlite_sequence"))
        {
            IEnumerable<(string Name, long Seq)> sequences = pg.ExecuteScalar<bool>(
                "SELECT to_regclass(@t) IS NOT NULL", new { t = PostgresMove.Q(schema) + ".sqlite_sequence" }, snapshot)
                ? pg.Query<(string Name, long Seq)>($"SELECT name, seq FROM {PostgresMove.Q(schema)}.sqlite_sequence", transaction: snapshot)
                : [];
            // Both sides are sorted by name and compared as "name=seq" strings, so row order does
            // not matter; a missing PostgreSQL table counts as empty.
            if (!sequences.OrderBy(r => r.Name, StringComparer.Ordinal).Select(r => r.Name + "=" + r.Seq)
                    .SequenceEqual(restored.Sequences.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value)))
            {
                mismatches.Add("sqlite_sequence differs");
            }
        }

        // This reads back the value set after the commit in Write.
        if (restored.UserVersion != userVersion)
        {
            mismatches.Add($"user_version {restored.UserVersion}, expected {userVersion}");
        }

        // All mismatches are collected first, so one error reports every difference.
        if (mismatches.Count > 0)
        {
            throw new InvalidOperationException(
                "The exported file does not hold what PostgreSQL holds: " + string.Join("; ", mismatches));
        }
    }

    private static void Run(SqliteConnection connection, SqliteTransaction? tx, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static void TryDelete(string path)
    {
        // Only IO and permission errors are ignored, so cleanup cannot hide the exception that
        // triggered it.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
