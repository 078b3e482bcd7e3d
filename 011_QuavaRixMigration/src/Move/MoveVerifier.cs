using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Migration.Reconciliation;
using Dapper;
using Microsoft.Data.Sqlite;
using Npgsql;
using static QuavaRix.Migration.Move.PostgresMove;

namespace QuavaRix.Migration.Move;

/// <summary>
/// Whether the copy is the database it claims to be, before the application is switched over.
///
/// Every table is digested twice and the digests must be equal: once where the rows were copied from
/// and once where they were copied to, reading back the column the converter wrote, so a value that
/// lost a byte in transit is caught even when the converter and the destination agree with each other.
///
/// The verification reads in one read-only snapshot, exported by its own transaction and imported by
/// each reader, so every table is compared as of the same moment.
/// </summary>
public static class MoveVerifier
{
    /// Digests the extraction already made, so the source file is read once rather than twice.
    public sealed record Known(
        IReadOnlyDictionary<string, TableDigest.Result> Digests,
        FinancialSnapshot Figures);

    public static Verdict Verify(string sourcePath, PostgreSqlTarget target, SourceFingerprint fingerprint, Known? known = null,
        bool record = true, int parallelism = 4, IProgress<MoveProgress>? progress = null)
    {
        var watch = Stopwatch.StartNew();
        MoveSource schema;
        using (var db = MoveSource.OpenReadOnly(sourcePath))
            schema = MoveSource.Read(db);

        using var pg = Open(target, asyncCommit: false);
        using var snapshot = pg.BeginTransaction(IsolationLevel.RepeatableRead);
        Exec(pg, snapshot, "SET TRANSACTION READ ONLY");
        // The exported snapshot lives only as long as this transaction. Nothing may commit or
        // dispose it until Task.WaitAll has returned.
        var snapshotId = pg.ExecuteScalar<string>("SELECT pg_export_snapshot()", transaction: snapshot)!;

        var schemaQuoted = Q(target.Schema);
        var state = MoveStore.ReadState(pg, target.Schema, snapshot);
        var copies = state.Count == 0 ? new Dictionary<string, TableCopy>(StringComparer.Ordinal) : MoveStore.Copies(pg, target.Schema, snapshot);

        // The values the converter recorded as exceptions, with the bytes the source held, by table.
        var exceptions = state.Count == 0
            ? Enumerable.Empty<(string Tbl, string Pk, string Col, string StorageClass, byte[] Raw)>().ToLookup(e => e.Tbl, StringComparer.Ordinal)
            : pg.Query<(string Tbl, string Pk, string Col, string StorageClass, byte[] Raw)>(
                    $"SELECT tbl, pk, col, storage_class, raw FROM {schemaQuoted}.sqlite_move_exceptions",
                    transaction: snapshot, buffered: true)
                .ToLookup(e => e.Tbl, StringComparer.Ordinal);

        var tables = new ConcurrentDictionary<string, TableCheck>(StringComparer.Ordinal);
        // The largest tables are taken first, so the longest digests start early and the last
        // reader doesn't finish far behind the others.
        var queue = new ConcurrentQueue<SourceTable>(schema.Tables.OrderByDescending(t => t.Rows));
        var failures = new ConcurrentQueue<Exception>();
        var done = 0;
        // At least one reader, and never more readers than tables, so none sits idle. A
        // parallelism of zero or less still gets one reader.
        var readers = Enumerable.Range(0, Math.Max(1, Math.Min(parallelism, schema.Tables.Count)))
            .Select(_ => Task.Factory.StartNew(() =>
            {
                try
                {
                    using var db = MoveSource.OpenReadOnly(sourcePath);
                    using var val = Open(target, asyncCommit: false);
                    using var tx = val.BeginTransaction(IsolationLevel.RepeatableRead);
                    // Read-only first, then the shared snapshot.
                    Exec(val, tx, "SET TRANSACTION READ ONLY");
                    // PostgreSQL accepts SET TRANSACTION SNAPSHOT only before the transaction's
                    // first query. The import works only while the exporting transaction is still
                    // open, which is why that transaction is committed after every reader has
                    // finished.
                    Exec(val, tx, $"SET TRANSACTION SNAPSHOT '{snapshotId}'");
                    // Once any reader has failed, the others stop taking tables, because the
                    // verdict can no longer be built.
                    while (failures.IsEmpty && queue.TryDequeue(out var table))
                    {
                        // A digest from the extraction is reused only if it exists for this table.
                        // Otherwise the source file is digested here.
                        TableDigest.Result from = known?.Digests.TryGetValue(table.Name, out var k) == true
                            ? k : TableDigest.Compute(db, table.Name, null);
                        var to = PgDigest(val, tx, target.Schema, table, exceptions[table.Name]
                            .ToDictionary(e => (e.Pk, e.Col), e => (e.StorageClass, e.Raw)));
                        copies.TryGetValue(table.Name, out var copy);
                        tables[table.Name] = new TableCheck(
                            table.Name, table.Rows, copy?.Rows ?? -1, to.Rows,
                            from.Rows == table.Rows ? from.Sha256 : $"{from.Sha256} ({from.Rows} rows)", copy?.Digest ?? "(not copied)", to.Sha256,
                            copy?.Exceptions ?? 0);
                        progress?.Report(new MoveProgress("verify", 0, 0, Interlocked.Increment(ref done), schema.Tables.Count));
                    }
                    // Nothing was written: committed rather than left to end by being disposed.
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    failures.Enqueue(ex);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default))
            .ToArray();

        // These checks run on the exporting connection, on this thread, while the readers work.
        // That connection is used by no reader.
        var schemaProblems = SchemaChecks(pg, snapshot, target.Schema, schema, state).ToList();
        var sequenceProblems = SequenceChecks(pg, snapshot, target.Schema, schema).ToList();
        var pgFigures = FinancialSnapshot.Build(new PgFigureSource(pg, snapshot, target.Schema));
        var pgLast = LastNumbers(schema, sql => pg.ExecuteScalar(sql, transaction: snapshot)!);

        // Figures from the extraction are used when given, which saves another pass over the
        // source file.
        var source = known?.Figures ?? FinancialSnapshot.Of(sourcePath);
        Dictionary<string, string> sqliteLast;
        using (var db = MoveSource.OpenReadOnly(sourcePath))
            sqliteLast = LastNumbers(schema, sql => db.ExecuteScalar(sql)!);

        Task.WaitAll(readers);
        // Only the first failure is passed on, as the inner exception. Any others are dropped.
        if (!failures.IsEmpty) throw new InvalidOperationException($"The verification could not read the databases: {failures.First().Message}", failures.First());
        // This commit comes only after every reader has imported and used the snapshot.
        snapshot.Commit();

        // Only the value is compared, one line per number.
        var lastDiffs = sqliteLast.Keys.Union(pgLast.Keys)
            .Where(k => !Equals(sqliteLast.GetValueOrDefault(k), pgLast.GetValueOrDefault(k)))
            .Select(k => $"{k}: '{sqliteLast.GetValueOrDefault(k)}' in SQLite, '{pgLast.GetValueOrDefault(k)}' in PostgreSQL").ToList();

        // The file has not been written to since it was read, and is the file that was read: both, not one.
        var unchanged = SourceFingerprint.Of(sourcePath, schema.UserVersion).Key == fingerprint.Key;

        var verdict = new Verdict(
            schema.Tables.Select(t => tables[t.Name]).ToList(),
            source.Figures, pgFigures.Figures,
            source.DifferencesFrom(pgFigures), sqliteLast, pgLast, lastDiffs, sequenceProblems, schemaProblems, unchanged, watch.Elapsed);

        // Recorded last, so a failure above leaves the last recorded outcome standing.
        if (record && state.Count > 0)
        {
            // This is written outside the snapshot, which has been committed by now. It overwrites
            // the previous verdict.
            MoveStore.SetState(pg, target.Schema, "verified", $"{(verdict.Ok ? "ok" : "FAILED")} {DateTimeOffset.UtcNow:O}");
            // Recording the fingerprint ties the answer to this file. IsVerified checks that it
            // agrees with the move's own fingerprint.
            MoveStore.SetState(pg, target.Schema, "verified_fingerprint", fingerprint.Key);
        }
        return verdict;
    }

    /// Only on a recorded answer for this file: neither record may have been left saying another.
    public static bool IsVerified(IReadOnlyDictionary<string, string> state, SourceFingerprint fingerprint) =>
        state.GetValueOrDefault("verified", string.Empty).StartsWith("ok", StringComparison.Ordinal)
        && state.GetValueOrDefault("verified_fingerprint") == fingerprint.Key
        && state.GetValueOrDefault("fingerprint") == fingerprint.Key;

    /// Digests a table where it has been copied to, reading back what was written, which is what has to be compared.
    public static TableDigest.Result PgDigest(NpgsqlConnection pg, NpgsqlTransaction tx, string schema,
        SourceTable table, IReadOnlyDictionary<(string Pk, string Column), (string StorageClass, byte[] Raw)> exceptions)
    {
        var names = table.SortedNames;
        var where = string.Join(", ", table.PrimaryKey.Select(c => Q(c.Name)));
        using var cmd = new NpgsqlCommand(
            $"SELECT {string.Join(", ", names.Select(Q))} FROM {Q(schema)}.{Q(table.Name)} ORDER BY {where}", pg, tx);
        using var reader = cmd.ExecuteReader();
        // Indexed once, not searched for in the loop.
        var pkIndex = table.PrimaryKey.Select(c => names.ToList().IndexOf(c.Name)).ToArray();
        // This is evaluated lazily while ComputeRows pulls rows. ComputeRows finishes before the
        // method returns, so the reader is still open for the whole iteration.
        IEnumerable<object?[]> Rows()
        {
            while (reader.Read())
            {
                var values = new object?[names.Count];
                for (var i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                // A value recorded as an exception is digested from the original bytes it kept.
                if (exceptions.Count > 0)
                {
                    // This key has to be built the same way as the pk column in
                    // sqlite_move_exceptions, or no exception ever matches and the converted value
                    // gets digested instead.
                    var pk = PkText(pkIndex.Select(k => values[k]));
                    for (var i = 0; i < values.Length; i++)
                        if (exceptions.TryGetValue((pk, names[i]), out var original))
                            values[i] = Original(original.StorageClass, original.Raw);
                }
                yield return values;
            }
        }
        return TableDigest.ComputeRows(table.Name, names, Rows());
    }

    /// What a value held before the converter wrote it: the kept bytes, read as their storage class.
    internal static object Original(string storageClass, byte[] raw) => storageClass switch
    {
        "text" => Encoding.UTF8.GetString(raw),
        "blob" => raw,
        "integer" => long.Parse(Encoding.ASCII.GetString(raw), CultureInfo.InvariantCulture),
        _ => double.Parse(Encoding.ASCII.GetString(raw), CultureInfo.InvariantCulture),
    };

    private static readonly string[] NumberColumns = ["invoice_number", "return_number", "settlement_number", "booking_number", "order_number"];

    /// The last number of each, both ways, as text so a date and a whole number are the same to compare.
    internal static Dictionary<string, string> LastNumbers(MoveSource schema, Func<string, object> scalar)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var table in schema.Tables)
            foreach (var column in table.Columns.Where(c => NumberColumns.Contains(c.Name, StringComparer.Ordinal)))
            {
                // "Last" means the highest rowid alias, or the first primary key column when there
                // is none.
                var key = table.RowidAlias?.Name ?? table.PrimaryKey[0].Name;
                var col = Q(column.Name);
                var from = Q(table.Name);
                result[$"{table.Name}.{column.Name} (last by id)"] = Text(scalar($"SELECT {col} FROM {from} ORDER BY {Q(key)} DESC LIMIT 1"));
                // The longest, and where lengths are equal the greatest of those, so each engine takes the
                // same row rather than whichever one it reached first.
                result[$"{table.Name}.{column.Name} (longest, greatest)"] = Text(scalar(
                    $"SELECT {col} FROM {from} WHERE {col} IS NOT NULL ORDER BY LENGTH(CAST({col} AS TEXT)) DESC, {col} DESC LIMIT 1"));
            }
        return result;
    }

    /// <summary>
    /// A null or missing value becomes null on both sides, so two empty tables compare equal. "R"
    /// keeps doubles round-trippable, so 0.1 shows as "0.1" on both engines.
    /// </summary>
    private static string Text(object? value) => value is null or DBNull ? null! : value switch
    {
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!,
    };

    private static IEnumerable<string> SchemaChecks(NpgsqlConnection pg, NpgsqlTransaction tx, string schema,
        MoveSource source, IReadOnlyDictionary<string, string> state)
    {
        // With no move state there is nothing to compare the schema with, so this single problem
        // is reported and the rest is skipped.
        if (state.Count == 0) {
            yield return "the target holds no move";
            yield break;
        }

        // Set once the constraints have been added.
        if (!state.ContainsKey("constraints_done"))
            yield return "the move did not finish (constraints not added)";

        var s = Q(schema);
        var pgTables = pg.Query<string>(
            "SELECT c.relname FROM pg_catalog.pg_class c JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace "
            + "WHERE n.nspname = @schema AND c.relkind IN ('r', 'p')", new { schema }, transaction: tx, buffered: true)
            .Where(t => !t.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)).ToHashSet(StringComparer.Ordinal);
        foreach (var t in pgTables.Except(source.Tables.Select(t => t.Name), StringComparer.Ordinal).Order(StringComparer.Ordinal))
            yield return $"PostgreSQL has a table the source has not: {t}";
        foreach (var t in source.Tables.Select(t => t.Name).Except(pgTables, StringComparer.Ordinal))
            yield return $"PostgreSQL lacks the table {t}";

        var types = pg.Query<(string Tbl, string Col, string Type, string Planned)>(
                $"SELECT c.table_name, c.column_name, c.data_type, m.pg_type FROM information_schema.columns c\r\n  JOIN {s}.sqlite_move_columns m ON m.tbl = c.table_name AND m.col = c.column_name\r\n WHERE c.table_schema = @schema", new { schema }, transaction: tx, buffered: true)
            .ToList();
        foreach (var c in types.Where(t => t.Type != t.Planned))
            yield return $"{c.Tbl}.{c.Col}: {c.Type}, planned {c.Planned}";
        // Both the planned columns and all columns outside the move's own tables must match the source's count.
        var columns = source.Tables.Sum(t => t.Columns.Count);
        var planned = pg.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = @schema AND table_name NOT LIKE 'sqlite\\_%'",
            new { schema }, transaction: tx);
        if (types.Count != columns || planned != columns)
            yield return $"{planned} columns in PostgreSQL ({types.Count} as planned), {columns} in SQLite";

        var constraints = pg.Query<(string Kind, long N)>(
            "SELECT con.contype::text, COUNT(*) FROM pg_catalog.pg_constraint con\r\n  JOIN pg_catalog.pg_class c ON c.oid = con.conrelid JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace\r\n WHERE n.nspname = @schema AND c.relname NOT LIKE 'sqlite\\_%' GROUP BY 1", new { schema }, transaction: tx, buffered: true)
            .ToDictionary(c => c.Kind, c => c.N);
        // Primary keys, unique constraints, and foreign keys whose parent table is in the source.
        var expectedConstraints = new Dictionary<string, long> { ["p"] = source.Tables.Count, ["u"] = source.Tables.Sum(t => t.Indexes.Count(i => i.Origin == "u")),
            ["f"] = source.Tables.Sum(t => t.ForeignKeys.Count(f => source.Tables.Any(p => p.Name == f.Parent))) };
        foreach (var (kind, n) in expectedConstraints)
            if (constraints.GetValueOrDefault(kind) != n)
                yield return $"constraints of type {kind}: {constraints.GetValueOrDefault(kind)} in PostgreSQL, {n} in SQLite";
        // Indexes that back no primary key or unique constraint, against the source's CREATE INDEX ones.
        var pgIndexes = pg.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM pg_catalog.pg_index i\r\n  JOIN pg_catalog.pg_class c ON c.oid = i.indrelid JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace\r\n WHERE n.nspname = @schema AND c.relname NOT LIKE 'sqlite\\_%'\r\n   AND NOT EXISTS (SELECT 1 FROM pg_catalog.pg_constraint con WHERE con.conindid = i.indexrelid AND con.contype IN ('p', 'u'))", new { schema }, transaction: tx);
        // Origin "c" marks indexes created by CREATE INDEX. Unique ones are counted among the
        // constraints instead.
        var wanted = source.Tables.Sum(t => t.Indexes.Count(i => i.Origin == "c"));
        if (pgIndexes != wanted) yield return $"explicit indexes: {pgIndexes} in PostgreSQL, {wanted} in SQLite";

        // A missing header row reads as null, which never equals the source's version.
        var version = pg.ExecuteScalar<long?>("SELECT value FROM " + s + ".sqlite_header WHERE field = 'user_version'", transaction: tx);
        if (version != source.UserVersion) yield return $"user_version: {version?.ToString(CultureInfo.InvariantCulture) ?? "none"} in PostgreSQL, {source.UserVersion} in SQLite";

        // A table with a rowid alias carries the rowid trigger (sqlite_compat's rowid_next, which also
        // records the last insert rowid), and no table any other trigger of its own.
        var triggers = pg.Query<(string Rel, string Name)>(
            "SELECT c.relname, t.tgname FROM pg_catalog.pg_trigger t\r\n  JOIN pg_catalog.pg_class c ON c.oid = t.tgrelid JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace\r\n WHERE n.nspname = @schema AND NOT t.tgisinternal", new { schema }, transaction: tx, buffered: true)
            .ToLookup(t => t.Rel, t => t.Name, StringComparer.Ordinal);
        foreach (var t in source.Tables)
        {
            // Both lists are sorted before comparing, so the order the catalogue returns the
            // triggers in doesn't matter.
            var expected = t.RowidAlias is null ? [] : new[] { t.Autoincrement ? "sqlite_autoincrement" : "sqlite_rowid" };
            var names = triggers[t.Name].Order(StringComparer.Ordinal).ToList();
            if (!names.SequenceEqual(expected.Order(StringComparer.Ordinal)))
                yield return $"{t.Name}: rowid triggers [{string.Join(", ", names)}], expected [{string.Join(", ", expected)}]";
        }
    }

    private static IEnumerable<string> SequenceChecks(NpgsqlConnection pg, NpgsqlTransaction tx, string schema, MoveSource source)
    {
        // to_regclass yields null for a missing relation instead of raising an error.
        var exists = pg.ExecuteScalar<bool>("SELECT to_regclass(@t) IS NOT NULL", new { t = Q(schema) + ".sqlite_sequence" }, transaction: tx);
        var keeps = source.Master.Any(m => m.Type == "table" && m.Name == "sqlite_sequence");
        // A sequence table present on only one side is reported once. Its rows are not compared.
        if (exists != keeps)
        {
            yield return $"sqlite_sequence: {(exists ? "present" : "absent")} in PostgreSQL, {(keeps ? "present" : "absent")} in SQLite";
            yield break;
        }
        if (!exists) yield break;
        var mine = pg.Query<(string name, long seq)>($"SELECT name, seq FROM {Q(schema)}.sqlite_sequence", transaction: tx, buffered: true)
            .OrderBy(r => r.name, StringComparer.Ordinal).Select(r => $"{r.name}={r.seq}").ToList();
        var theirs = source.Sequences.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}").ToList();
        // A name with a different value in each database is reported here, once. The second loop
        // adds only names that PostgreSQL lacks entirely.
        foreach (var line in mine.Except(theirs, StringComparer.Ordinal))
            yield return $"sqlite_sequence in PostgreSQL has {line}, SQLite has {theirs.FirstOrDefault(t => t.Split('=')[0] == line.Split('=')[0]) ?? "no row"}";
        foreach (var line in theirs.Except(mine, StringComparer.Ordinal).Where(t => !mine.Any(m => m.Split('=')[0] == t.Split('=')[0])))
            yield return $"sqlite_sequence in SQLite has {line}, PostgreSQL has no row";
    }

    public sealed record TableCheck(
        string Table, long SqliteRows, long CopiedRows, long PgRows,
        string SqliteDigest, string CopiedDigest, string PgDigest, long Exceptions)
    {
        /// <summary>
        /// All three counts and all three digests must agree: the source, what the copy recorded,
        /// and what PostgreSQL holds now.
        /// </summary>
        public bool Ok => SqliteRows == CopiedRows && CopiedRows == PgRows
            && SqliteDigest == CopiedDigest && CopiedDigest == PgDigest;
        public override string ToString() =>
            $"{Table}: rows {SqliteRows}/{CopiedRows}/{PgRows}, digest {(SqliteDigest == CopiedDigest ? "=" : "≠")}{(CopiedDigest == PgDigest ? "=" : "≠")}";
    }

    /// <summary>The whole verdict. <see cref="Ok"/> is what gates the switch-over.</summary>
    public sealed record Verdict(
        IReadOnlyList<TableCheck> Tables,
        IReadOnlyDictionary<string, decimal> FiguresSqlite, IReadOnlyDictionary<string, decimal> FiguresPostgres,
        IReadOnlyList<string> FigureDifferences,
        IReadOnlyDictionary<string, string> LastNumbersSqlite, IReadOnlyDictionary<string, string> LastNumbersPostgres,
        IReadOnlyList<string> LastNumberDifferences,
        IReadOnlyList<string> SequenceDifferences,
        IReadOnlyList<string> SchemaDifferences,
        bool SourceUnchanged,
        TimeSpan Elapsed)
    {
        /// <summary>
        /// Every part must be clean, and the source must be unchanged.
        /// </summary>
        public bool Ok => Tables.All(t => t.Ok) && FigureDifferences.Count == 0
            && LastNumberDifferences.Count == 0 && SequenceDifferences.Count == 0 && SchemaDifferences.Count == 0
            && SourceUnchanged;
        /// <summary>
        /// Failed tables come first, then the rest in the same order as in Ok.
        /// </summary>
        public IReadOnlyList<string> Differences => new List<string>()
            .Concat(Tables.Where(t => !t.Ok).Select(t => t.ToString()))
            .Concat(FigureDifferences)
            .Concat(LastNumberDifferences)
            .Concat(SequenceDifferences)
            .Concat(SchemaDifferences)
            .Concat(SourceUnchanged ? [] : new[] { "the source file changed during the move" })
            .ToArray();
        /// <summary>
        /// This counts the rows PostgreSQL holds, not the source's rows.
        /// </summary>
        public long Rows => Tables.Sum(t => t.PgRows);
    }
}
