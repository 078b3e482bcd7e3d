/*
 * Copies a SQLite file into an empty PostgreSQL schema in three resumable phases: schema creation,
 * table copy and constraints. Run reads and checks the source, refuses a target that holds another
 * database or unrelated relations, and then runs each phase that the bookkeeping tables in the
 * target schema do not already mark as done. Each phase commits its data together with its own
 * completion mark: schema_done with the schema, one progress row with each table, constraints_done
 * with the constraints. A phase that fails therefore leaves nothing marked, and the next run
 * repeats it. Tables are copied by parallel workers, and each worker holds its own SQLite reader
 * and PostgreSQL connection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using QuavaRix.Core;
using QuavaRix.Data;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;

namespace QuavaRix.Migration.Move;

/// <summary>
/// The whole database is copied from SQLite into a PostgreSQL schema: tables
/// with their columns and keys, then indexes, foreign keys and rowid identity
/// once every row is in. Every table is copied in a transaction of its own, so
/// an interrupted move resumes with the tables not yet copied, or can simply
/// start over (<see cref="ResetUnfinished"/>).
/// </summary>
public sealed class PostgresMove(string sourcePath, PostgreSqlTarget target)
{
    public const string Prefix = "sqlite_move_";

    /// <summary>
    /// Half the processor count, kept between 1 and 4: 12 cores give 6, clamped to 4; a single core
    /// gives 0, raised to 1.
    /// </summary>
    public int Parallelism { get; init; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    /// <summary>
    /// Invoked with names such as "move:read" or "move:copied:&lt;table&gt;", including from copy
    /// worker threads, so it may be called concurrently.
    /// </summary>
    public Action<string>? Checkpoint { get; init; }
    public IProgress<MoveProgress>? Progress { get; init; }
    /// <summary>
    /// Also called from copy worker threads, once per finished table.
    /// </summary>
    public Action<string>? Log { get; init; }

    /// <summary>
    /// Where the database comes from. Recorded once, when the schema is created.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Origin { get; init; }

    /// <summary>
    /// Runs the read, schema, copy and constraints phases in that order, timing each under its own
    /// key. It returns the findings gathered or stored by the constraints phase.
    /// </summary>
    public MoveResult Run()
    {
        var timings = new Dictionary<string, TimeSpan>();
        var findings = new List<string>();
        var timer = Stopwatch.StartNew();

        MoveSource source;
        SourceFingerprint fingerprint;
        // The read-only connection lives only for the integrity check and the schema read; each
        // copy worker later opens its own.
        using (var reader = MoveSource.OpenReadOnly(sourcePath))
        {
            var status = MoveSource.QuickCheck(reader);
            if (status != "ok")
                throw new MoveRefusedException($"The source fails its integrity check ({status}).");
            source = MoveSource.Read(reader);
        }
        // The fingerprint is taken after the reader is closed and becomes the key that ties a
        // resumed target to this exact source.
        fingerprint = SourceFingerprint.Of(sourcePath, source.UserVersion);
        var plans = source.Tables.Select(MovePlan.For).ToList();
        // The return values are discarded; these calls run before the first PostgreSQL connection
        // is opened.
        foreach (var plan in plans) foreach (var column in plan.Columns) MovePlan.Default(plan.Table, column); // finds disagreements before a first PostgreSQL row
        timings["read"] = timer.Elapsed;
        Checkpoint?.Invoke("move:read");

        // The target database is opened once to prove it usable; its file
        // handles are released again right after.
        var probe = new AgroDatabase(target, null);
        probe.Read(_ => 0);
        probe.ReleaseFileHandles();

        using var pg = Open(target, asyncCommit: true);
        bool resuming;
        // An empty state means no move has started in this schema; any recorded state means this
        // run resumes.
        var state = MoveStore.ReadState(pg, target.Schema);
        resuming = state.Count > 0;
        // A resume is allowed only if the stored fingerprint matches; a missing key yields null,
        // which never equals the key, so that case is refused too.
        if (resuming && state.GetValueOrDefault("fingerprint") != fingerprint.Key)
        {
            throw new MoveRefusedException("The target already holds the move of another database.");
        }
        if (!resuming && MoveStore.RelationCount(pg, target.Schema) > 0)
        {
            throw new MoveRefusedException(
                $"The target schema '{target.Schema}' is not empty: the move only writes into an empty one.");
        }

        var schemaPhase = timer.Elapsed;
        // schema_done is written in the same transaction as the tables, so its presence proves the
        // whole schema exists.
        if (!state.ContainsKey("schema_done"))
        {
            CreateSchema(pg, source, plans, fingerprint);
            Checkpoint?.Invoke("move:schema");
        }
        timings["A schema"] = timer.Elapsed - schemaPhase;

        var copyPhase = timer.Elapsed;
        // A table appears here only after its copy transaction committed. The earlier rows and
        // table counts seed the progress counter, so the percentage continues where the last run
        // stopped.
        var done = MoveStore.Copies(pg, target.Schema);
        var todo = plans.Where(p => !done.ContainsKey(p.Table.Name)).ToList();
        CopyTables(todo, source.Rows, done.Values.Sum(c => c.Rows), plans.Count, done.Count);
        Checkpoint?.Invoke("move:copy");
        timings["B copy"] = timer.Elapsed - copyPhase;

        var constraintsPhase = timer.Elapsed;
        // State is read again rather than reusing the snapshot from before the schema phase, so
        // the check sees the current constraints_done mark.
        if (!MoveStore.ReadState(pg, target.Schema).ContainsKey("constraints_done"))
        {
            AddConstraints(pg, plans, findings);
            Checkpoint?.Invoke("move:constraints");
        }
        else
        {
            // On resume the findings come back from the finding_NNNN rows that the finished
            // constraints phase stored.
            findings.AddRange(MoveStore.Findings(pg, target.Schema));
        }
        timings["C constraints"] = timer.Elapsed - constraintsPhase;

        Log?.Invoke(
            $"moved {source.Tables.Count} tables, {source.Rows} rows in {timer.Elapsed.TotalSeconds:0.0} s" +
            $"{(resuming ? " (resumed)" : string.Empty)}");

        return new MoveResult(fingerprint, source, plans, resuming, findings, timer.Elapsed, timings);
    }

    /// <summary>
    /// The search path puts the target schema first and sqlite_compat next, so unqualified names
    /// resolve there. CommandTimeout 0 lets long COPY and index statements run without a client
    /// timeout.
    /// </summary>
    internal static NpgsqlConnection Open(PostgreSqlTarget target, bool asyncCommit = true)
    {
        var builder = new NpgsqlConnectionStringBuilder(target.ConnectionString)
        {
            SearchPath = target.Schema + ",sqlite_compat,pg_catalog",
            IncludeErrorDetail = true,
            Pooling = false,
            CommandTimeout = 0,
            ApplicationName = "QuavaRix move"
        };
        var connection = new NpgsqlConnection(builder.ToString());
        connection.Open();
        // With synchronous_commit off, a commit returns before its WAL record reaches disk; a
        // server crash can lose the latest commits but not leave a half-committed table.
        if (asyncCommit)
            Exec(connection, null, "SET synchronous_commit = off");
        return connection;
    }

    /// <summary>
    /// Drops what an unfinished move left in the target schema: the tables it
    /// recorded, their rowid functions and its own bookkeeping tables. A
    /// finished move is never reset.
    /// </summary>
    public static void ResetUnfinished(PostgreSqlTarget target)
    {
        // A synchronous connection is used here, so the reset is durable once Commit returns.
        using var pg = Open(target, asyncCommit: false);
        var state = MoveStore.ReadState(pg, target.Schema);
        // Without any state row there is nothing of a move to drop.
        if (state.Count == 0) return;
        if (state.ContainsKey("finished"))
            throw new InvalidOperationException("The target holds a finished move (the shop's database); it is never reset.");
        var schema = Q(target.Schema);
        var masters = MoveStore.MasterTables(pg, target.Schema);
        // All drops run in one transaction, so the reset either removes everything listed or
        // nothing.
        using var transaction = pg.BeginTransaction();
        foreach (var name in masters)
        {
            Exec(pg, transaction, $"DROP TABLE IF EXISTS {schema}.{Q(name)} CASCADE");
            // Functions the half-made move created beside its tables.
            Exec(pg, transaction, $"DROP FUNCTION IF EXISTS {schema}.{Q("sqlite_rowid_" + name)}()");
            Exec(pg, transaction, $"DROP FUNCTION IF EXISTS {schema}.{Q("sqlite_last_rowid_" + name)}()");
        }
        // The copied sqlite_sequence and sqlite_header tables are dropped with the bookkeeping
        // tables; IF EXISTS tolerates a reset of a move that stopped before creating them.
        foreach (var tracked in new[] { "sqlite_sequence", "sqlite_header" }.Concat(MoveStore.Tables))
            Exec(pg, transaction, $"DROP TABLE IF EXISTS {schema}.{Q(tracked)} CASCADE");
        transaction.Commit();
    }

    public static string Q(string identifier) => TableDigest.Quote(identifier);

    private string Table(string name) => $"{Q(target.Schema)}.{Q(name)}";

    private void CreateSchema(NpgsqlConnection pg, MoveSource source, IReadOnlyList<TablePlan> plans,
        SourceFingerprint fingerprint)
    {
        // Bookkeeping tables, every copied table, the header and the state rows commit together; a
        // failure here leaves the schema as empty as before.
        using var transaction = pg.BeginTransaction();
        Exec(pg, transaction, MoveStore.CreateDdl(target.Schema));
        foreach (var plan in plans)
            Exec(pg, transaction, TableDdl(plan));

        // sqlite_sequence is created only where the source file had one.
        var wasTracked = source.Master.Any(m => m is { Type: "table", Name: "sqlite_sequence" });
        if (wasTracked)
        {
            Exec(pg, transaction,
                $"CREATE TABLE {Table("sqlite_sequence")} (name text PRIMARY KEY, seq bigint NOT NULL)");
        }
        // user_version has no place in PostgreSQL, so it is kept as a row of this header table.
        Exec(pg, transaction,
            $"CREATE TABLE {Table("sqlite_header")} (field text PRIMARY KEY, value bigint NOT NULL)");
        Exec(pg, transaction,
            $"INSERT INTO {Table("sqlite_header")} (field, value) VALUES ('user_version', @v)",
            ("v", source.UserVersion));

        // The inserts go as one batch inside the same transaction, which saves a round trip per
        // row.
        using var batch = new NpgsqlBatch(pg, transaction);
        var order = 0;
        foreach (var row in source.Master)
        {
            // The counter records each master row's position, 0, 1, 2 and so on, so the source
            // order can be restored.
            batch.BatchCommands.Add(Command(
                $"INSERT INTO {Table("sqlite_move_master")} VALUES (@s, @t, @n, @tb, @sql)",
                ("s", order++), ("t", row.Type), ("n", row.Name), ("tb", row.TblName),
                ("sql", (object?)row.Sql ?? DBNull.Value)));
        }
        foreach (var (name, seq) in source.Sequences)
        {
            // Each sequence value is kept twice: in the bookkeeping copy and in the recreated
            // sqlite_sequence.
            batch.BatchCommands.Add(Command(
                $"INSERT INTO {Table("sqlite_move_sequence")} VALUES (@n, @v)", ("n", name), ("v", seq)));
            batch.BatchCommands.Add(Command(
                $"INSERT INTO {Table("sqlite_sequence")} VALUES (@n, @v)", ("n", name), ("v", seq)));
        }
        foreach (var plan in plans)
        {
            foreach (var column in plan.Columns)
                batch.BatchCommands.Add(Command(
                    $"INSERT INTO {Table("sqlite_move_columns")} VALUES (@t, @c, @d, @p, @r)",
                    ("t", plan.Table.Name), ("c", column.Source.Name),
                    ("d", column.Source.Declared), ("p", column.SqlType), ("r", column.Rule)));
        }
        // Origin entries are copied first, and the indexer assignments below overwrite any Origin
        // entry with the same key.
        var state = new Dictionary<string, string>((Origin ?? new Dictionary<string, string>()), StringComparer.Ordinal)
        {
            ["fingerprint"] = fingerprint.Key,
            ["source_sha256"] = fingerprint.Sha256,
            ["source_bytes"] = fingerprint.Bytes.ToString(CultureInfo.InvariantCulture),
            ["user_version"] = source.UserVersion.ToString(CultureInfo.InvariantCulture),
            ["source_file"] = Path.GetFileName(sourcePath),
            ["format"] = "1",
            ["schema_done"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        foreach (var (key, value) in state)
            batch.BatchCommands.Add(Command(
                $"INSERT INTO {Table("sqlite_move_state")} VALUES (@k, @v)", ("k", key), ("v", value)));
        if (batch.BatchCommands.Count > 0) batch.ExecuteNonQuery();

        transaction.Commit();
        Log?.Invoke($"schema: {plans.Count} tables");
    }

    /// <summary>
    /// Declared columns keep their declared types, NOT NULL and defaults; the
    /// primary key and the unique constraints are declared with the table,
    /// foreign keys and the remaining indexes only once the rows are copied.
    /// </summary>
    private string TableDdl(TablePlan plan)
    {
        // Builds one CREATE TABLE statement per plan; CreateSchema runs them all inside its
        // transaction.
        var table = plan.Table;
        var definitions = new List<string>();
        foreach (var column in plan.Columns)
        {
            var definition = $"  {Q(column.Source.Name)} {column.SqlType}";
            // A column in the primary key gets an explicit NOT NULL, matching what PostgreSQL
            // imposes on key columns anyway.
            if (column.Source.NotNull || column.Source.PkIndex > 0) definition += " NOT NULL";
            var stated = MovePlan.Default(table, column);
            if (stated != null) definition += $" DEFAULT {stated}";
            definitions.Add(definition);
        }
        definitions.Add($"  CONSTRAINT {Q(table.Name + "_pkey")} PRIMARY KEY ({string.Join(", ", table.PrimaryKey.Select(c => Q(c.Name)))})");
        var unique = 0;
        // Only indexes with origin "u" become table constraints, numbered in order: a table
        // "orders" with two of them gets orders_uq1 and orders_uq2.
        foreach (var index in table.Indexes.Where(i => i.Origin == "u"))
            definitions.Add($"  CONSTRAINT {Q($"{table.Name}_uq{++unique}")} UNIQUE ({string.Join(", ", index.Columns.Select(Q))})");
        return $"CREATE TABLE {Table(table.Name)} (\n{string.Join(",\n", definitions)}\n)";
    }

    /// <summary>
    /// Workers take tables from a shared queue until it is empty or a failure stops them, then the
    /// most telling failure is rethrown on the calling thread.
    /// </summary>
    private void CopyTables(IReadOnlyList<TablePlan> todo, long rowsTotal, long rowsDone, int tablesTotal, int tablesDone)
    {
        // Largest tables go first, so the long copies start early and small tables fill the
        // remaining workers near the end.
        var queue = new ConcurrentQueue<TablePlan>(todo.OrderByDescending(p => p.Table.Rows));
        // The counter exists even while nothing would be copied, so a file
        // that resumes with every table already in place still reports 100 %
        // once instead of leaving the first display empty.
        var progress = new ProgressCounter(Progress, rowsTotal, rowsDone, tablesTotal, tablesDone);
        progress.Report(force: true);
        using var stop = new CancellationTokenSource();
        var failures = new ConcurrentQueue<Exception>();
        // Never more workers than tables, but at least one: with Parallelism 4 and 2 tables, 2
        // workers start; with no table left, one worker finds the queue empty.
        var workers = Enumerable.Range(0, Math.Max(1, Math.Min(Parallelism, todo.Count)))
            .Select(_ => Task.Factory.StartNew(() =>
            {
                try
                {
                    // SQLite and Npgsql connections are not shared between threads, so each worker
                    // opens its own pair for all the tables it takes.
                    using var reader = MoveSource.OpenReadOnly(sourcePath);
                    using var pg = Open(target);
                    while (!stop.IsCancellationRequested && queue.TryDequeue(out var plan))
                    {
                        CopyTable(reader, pg, plan, progress, stop.Token);
                        progress.TableDone();
                        Checkpoint?.Invoke($"move:copied:{plan.Table.Name}");
                    }
                }
                catch (Exception failure)
                {
                    failures.Enqueue(failure);
                    // Cancelling makes the other workers stop before their next table or at their
                    // next 16384-row check; their open table transaction is then disposed
                    // uncommitted.
                    stop.Cancel();
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default))
            .ToArray();
        Task.WaitAll(workers);
        progress.Report(force: true);
        if (!failures.IsEmpty)
        {
            // The cancellations that the first failure caused in other workers are passed over: a
            // refusal wins, then any real error, and a cancellation is rethrown only if nothing
            // else failed.
            var cause = failures.FirstOrDefault(f => f is MoveRefusedException)
                ?? failures.FirstOrDefault(f => f is not OperationCanceledException)
                ?? failures.First();
            // Rethrowing through ExceptionDispatchInfo keeps the worker's original stack trace.
            ExceptionDispatchInfo.Capture(cause).Throw();
        }
    }

    /// <summary>
    /// Copies one table in key order and digests the same rows in the same
    /// order, so every row is read once for both.
    /// </summary>
    private void CopyTable(SqliteConnection source, NpgsqlConnection pg, TablePlan plan,
        ProgressCounter progress, CancellationToken stop)
    {
        var table = plan.Table;
        var names = table.SortedNames;
        var byName = plan.Columns.ToDictionary(c => c.Source.Name, StringComparer.Ordinal);
        // Values come back in SortedNames order, so each column plan is looked up by name to line
        // up with those positions.
        var columns = names.Select(n => byName[n]).ToArray();
        // The positions of the key columns within the selected names: with names [a, id, name] and
        // key [id] this is [1], used to label exception rows.
        var pkIndex = table.PrimaryKey.Select(c => names.ToList().IndexOf(c.Name)).ToArray();
        var exceptions = new List<ValueException>();
        long rows = 0;
        // With 10 counted rows the mid checkpoint fires after row 5; with 1 row half rounds to 0
        // and is raised to 1.
        var half = Math.Max(1, table.Rows / 2);

        using var transaction = pg.BeginTransaction();
        // PostgreSQL accepts COPY FREEZE only for a table created or truncated in the current
        // transaction, so this TRUNCATE has to come first.
        Exec(pg, transaction, $"TRUNCATE {Table(table.Name)}");
        TableDigest.Result digest;
        using (var command = source.CreateCommand())
        {
            // Ordered by the primary key, never by rowid.
            command.CommandText = $"SELECT {string.Join(", ", names.Select(Q))} FROM {Q(table.Name)} " +
                $"ORDER BY {string.Join(", ", table.PrimaryKey.Select(c => Q(c.Name)))}";
            using var reader = command.ExecuteReader();
            using var writer = pg.BeginBinaryImport(
                $"COPY {Table(table.Name)} ({string.Join(", ", names.Select(Q))}) FROM STDIN (FORMAT BINARY, FREEZE)");

            // Lazy iterator: each row is read, written to COPY and counted only when the digest
            // pulls it, so the copy and the digest share one pass.
            IEnumerable<object[]> Rows()
            {
                while (reader.Read())
                {
                    var row = new object[names.Count];
                    for (var i = 0; i < row.Length; i++)
                        row[i] = reader.IsDBNull(i) ? null! : reader.GetValue(i);
                    writer.StartRow();
                    for (var i = 0; i < row.Length; i++)
                        Write(writer, table.Name, columns[i], row[i], pkIndex, row, exceptions);
                    // Every 16384 rows the shared counter is advanced and cancellation checked;
                    // 40000 rows give two additions of 16384 here.
                    if (++rows % 16384 == 0)
                    {
                        progress.Add(16384);
                        // A copy that stops is discarded with its transaction
                        // on the spot instead of running to its last row first.
                        stop.ThrowIfCancellationRequested();
                    }
                    if (rows == half) Checkpoint?.Invoke($"move:copy-mid:{table.Name}");
                    yield return row;
                }
            }

            digest = TableDigest.ComputeRows(table.Name, names, Rows());
            // Complete is what makes the COPY take effect; without it the imported rows are
            // discarded.
            writer.Complete();
        }
        // Adds the remainder, 7232 for 40000 rows, so the total matches the rows actually read.
        progress.Add(rows % 16384);
        // Throwing here leaves the transaction uncommitted, so neither the rows nor a progress row
        // stay behind.
        if (rows != table.Rows)
            throw new InvalidOperationException(
                $"{table.Name}: {rows} rows read for the copy, {table.Rows} counted: the source changed during the move.");

        // The exception rows and the table's progress row commit in the same transaction as its
        // data: a table is either complete and recorded, or absent.
        using (var batch = new NpgsqlBatch(pg, transaction))
        {
            foreach (var exception in exceptions)
                batch.BatchCommands.Add(Command(
                    $"INSERT INTO {Table("sqlite_move_exceptions")} VALUES (@t, @p, @c, @s, @r, @u)",
                    ("t", table.Name), ("p", exception.Pk), ("c", exception.Column),
                    ("s", exception.StorageClass), ("r", exception.Raw), ("u", exception.Rule)));
            batch.BatchCommands.Add(Command(
                $"INSERT INTO {Table("sqlite_move_progress")} (tbl, rows, source_digest, exceptions) VALUES (@t, @n, @d, @e)",
                ("t", table.Name), ("n", rows), ("d", digest.Sha256), ("e", (long)exceptions.Count)));
            batch.ExecuteNonQuery();
        }
        transaction.Commit();
        Log?.Invoke($"copied {table.Name}: {rows} rows");
    }

    /// <summary>
    /// SQLite's dynamic typing is not silently converted: text stored in an
    /// INTEGER or REAL column is written as NULL (as 0 where the column is NOT
    /// NULL) behind an exception row that keeps the stored text. Every other
    /// value that does not fit its column's type stops the move with a reason.
    /// </summary>
    private static void Write(NpgsqlBinaryImporter writer, string table, ColumnPlan column,
        object? value, int[] pkIndex, object[] row, List<ValueException> exceptions)
    {
        // Case order matters: NULL first, then each value matching its column's type, then the two
        // recorded text cases; any other combination refuses the move.
        switch (value)
        {
            // A stored NULL stays NULL whatever the column.
            case null:
                writer.WriteNull();
                break;
            // BIGINT, not int4: a rowid may exceed 2147483647.
            case long i when column.Type == PgType.Bigint:
                writer.Write(i, NpgsqlDbType.Bigint);
                break;
            case double number when column.Type == PgType.Double:
                writer.Write(number, NpgsqlDbType.Double);
                break;
            case string text when column.Type == PgType.Text:
                // A 0x00 is dropped, not refused, and recorded as an exception row.
                if (text.Contains('\0', StringComparison.Ordinal))
                    exceptions.Add(new ValueException(
                        PkText(pkIndex.Select(k => row[k])), column.Source.Name, "text",
                        Encoding.UTF8.GetBytes(text), "X2"));
                writer.Write(text.Replace("\0", string.Empty, StringComparison.Ordinal), NpgsqlDbType.Text);
                break;
            case byte[] bytes when column.Type == PgType.Bytea:
                writer.Write(bytes, NpgsqlDbType.Bytea);
                break;
            // For "X1-notnull", 0 is written so the NOT NULL column accepts the row, while the
            // exception row keeps the stored text.
            case string text when column.Type is PgType.Bigint or PgType.Double:
                exceptions.Add(new ValueException(
                    PkText(pkIndex.Select(k => row[k])), column.Source.Name, "text",
                    Encoding.UTF8.GetBytes(text), column.Source.NotNull ? "X1-notnull" : "X1"));
                if (!column.Source.NotNull)
                    writer.WriteNull();
                else if (column.Type == PgType.Bigint)
                    writer.Write(0L, NpgsqlDbType.Bigint);
                else
                    writer.Write(0d, NpgsqlDbType.Double);
                break;
            // For example an INTEGER stored in a TEXT column, or a REAL in a BIGINT column, ends
            // up here.
            default:
                throw new MoveRefusedException(
                    $"{table}.{column.Source.Name} ({column.Source.Declared}): a {StorageClass(value)} value, which a {column.SqlType} column cannot hold as it is.");
        }
    }

    /// <summary>
    /// Maps the CLR types the SQLite reader returns back to SQLite storage class names, falling
    /// back to the CLR type name for any other type.
    /// </summary>
    private static string StorageClass(object value) => value switch
    {
        long => "INTEGER",
        double => "REAL",
        string => "TEXT",
        byte[] => "BLOB",
        _ => value.GetType().Name
    };

    /// <summary>The value separator keeps a composite key recognisable downstream.</summary>
    public static string PkText(IEnumerable<object?> pkValues) =>
        string.Join("\x1f", pkValues.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));

    /// <summary>
    /// Creates the indexes, foreign keys, rowid identity and statistics, then stores the findings
    /// and constraints_done, all in one transaction. Any error other than the two handled below
    /// rolls everything back, so the next run repeats the whole phase.
    /// </summary>
    private void AddConstraints(NpgsqlConnection pg, IReadOnlyList<TablePlan> plans, List<string> findings)
    {
        using var transaction = pg.BeginTransaction();
        var byName = plans.ToDictionary(p => p.Table.Name, StringComparer.Ordinal);

        // Every index is built before any foreign key, so a key may rest on a unique index of
        // any table.
        foreach (var plan in plans)
        {
            // Only indexes with origin "c" are created here; the primary key and "u" indexes
            // already exist with the table.
            foreach (var index in plan.Table.Indexes.Where(i => i.Origin == "c"))
            {
                var where = string.Empty;
                if (index.Partial)
                {
                    // The filter is taken from the last WHERE keyword set off by whitespace in the
                    // stored index SQL and appended as is.
                    var split = Regex.Match(index.Sql, @"\sWHERE\s", RegexOptions.IgnoreCase | RegexOptions.RightToLeft).Index;
                    where = index.Sql[split..];
                }
                // The matched text keeps its leading whitespace, so the filter is appended with a
                // separator, for example " WHERE active = 1".
                Exec(pg, transaction,
                    $"CREATE {(index.Unique ? "UNIQUE " : string.Empty)}INDEX {Q(index.Name)} ON {Table(plan.Table.Name)} ({string.Join(", ", index.Columns.Select(Q))}){where}");
            }
        }

        foreach (var plan in plans)
        {
            // The number counts every foreign key, skipped ones included, so the second key of
            // "orders" is always orders_fk2.
            var serial = 0;
            foreach (var foreign in plan.Table.ForeignKeys)
            {
                serial++;
                if (!byName.TryGetValue(foreign.Parent, out var parent))
                {
                    findings.Add($"{plan.Table.Name}: foreign key to missing table {foreign.Parent} not created (SQLite never enforced it either).");
                    continue;
                }
                // A foreign key that names no parent columns refers to the parent's primary key,
                // as in SQLite.
                var parentColumns = foreign.To.All(t => t == null)
                    ? parent.Table.PrimaryKey.Select(c => c.Name).ToList()
                    : foreign.To.Select(t => t!).ToList();
                var name = Q($"{plan.Table.Name}_fk{serial}");
                // DEFERRABLE INITIALLY IMMEDIATE checks each statement but still lets a
                // transaction postpone the check with SET CONSTRAINTS.
                var command = $"ALTER TABLE {Table(plan.Table.Name)} ADD CONSTRAINT {name} FOREIGN KEY ({string.Join(", ", foreign.From.Select(Q))}) " +
                    $"REFERENCES {Table(foreign.Parent)} ({string.Join(", ", parentColumns.Select(Q))}) ON UPDATE {foreign.OnUpdate} ON DELETE {foreign.OnDelete} DEFERRABLE INITIALLY IMMEDIATE";
                // In PostgreSQL a failed statement aborts the whole transaction; the savepoint
                // lets only this one ALTER be undone.
                Exec(pg, transaction, "SAVEPOINT fk");
                try
                {
                    Exec(pg, transaction, command);
                    Exec(pg, transaction, "RELEASE SAVEPOINT fk");
                }
                catch (PostgresException error) when (error.SqlState == "23503")
                {
                    // Existing orphans are the shop's data too: the constraint
                    // keeps NEW violations out without losing those rows.
                    Exec(pg, transaction, "ROLLBACK TO SAVEPOINT fk");
                    Exec(pg, transaction, command + " NOT VALID");
                    findings.Add($"{plan.Table.Name}: foreign key to {foreign.Parent} added NOT VALID (existing orphan rows kept).");
                }
                catch (PostgresException error) when (error.SqlState == "42830")
                {
                    Exec(pg, transaction, "ROLLBACK TO SAVEPOINT fk");
                    findings.Add($"{plan.Table.Name}: foreign key to {foreign.Parent}({string.Join(",", parentColumns)}) not created: the parent columns are not unique.");
                }
            }
            // Rowid identity where a column aliases the rowid, then fresh
            // statistics for the copied table.
            var alias = plan.Table.RowidAlias;
            // The table, the aliasing column and the autoincrement flag are passed to the
            // sqlite_compat add_rowid function.
            if (alias != null)
                Exec(pg, transaction, "SELECT sqlite_compat.add_rowid(@t::regclass, @c, @a)",
                    ("t", Table(plan.Table.Name)), ("c", alias.Name), ("a", plan.Table.Autoincrement));
            Exec(pg, transaction, $"ANALYZE {Table(plan.Table.Name)}");
        }
        // Keys are finding_0000, finding_0001 and so on; the zero padding keeps them in order for
        // up to 10000 findings.
        foreach (var (finding, index) in findings.Select((f, i) => (f, i)))
            Exec(pg, transaction, $"INSERT INTO {Table("sqlite_move_state")} VALUES (@k, @v)",
                ("k", $"finding_{index:D4}"), ("v", finding));
        // Written last, in the same transaction, so the mark exists only when every constraint
        // above has committed.
        Exec(pg, transaction, $"INSERT INTO {Table("sqlite_move_state")} VALUES ('constraints_done', @v)",
            ("v", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
        transaction.Commit();
    }

    /// <summary>
    /// Runs one statement, optionally in a transaction; AddWithValue derives each parameter's
    /// PostgreSQL type from its CLR value.
    /// </summary>
    internal static void Exec(NpgsqlConnection pg, NpgsqlTransaction? tx, string sql,
        params (string name, object value)[] parameters)
    {
        using var command = new NpgsqlCommand(sql, pg, tx);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a batch command without a connection; the NpgsqlBatch it is added to supplies the
    /// connection and transaction.
    /// </summary>
    private static NpgsqlBatchCommand Command(string sql, params (string name, object value)[] parameters)
    {
        var command = new NpgsqlBatchCommand(sql);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>
    /// Progress is counted in copied rows shared by all workers, reported at
    /// most every 200 ms and always once when a table is done.
    /// </summary>
    private sealed class ProgressCounter(IProgress<MoveProgress>? target, long rowsTotal, long rowsDone, int tablesTotal, int tablesDone)
    {
        /// <summary>
        /// _rows starts at the rows already copied by earlier runs; _lastReport starts at 0, so the
        /// first unforced report always passes the 200 ms check.
        /// </summary>
        private long _rows = rowsDone, _lastReport;
        private int _tables = tablesDone;

        public void Add(long rows)
        {
            Interlocked.Add(ref _rows, rows);
            Report(force: false);
        }

        public void TableDone()
        {
            Interlocked.Increment(ref _tables);
            Report(force: true);
        }

        public void Report(bool force)
        {
            // Without a receiver the counts are still kept, but nothing is reported.
            if (target == null) return;
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _lastReport);
            if (!force && now - last < 200) return;
            // When several workers pass the 200 ms check together, only the one whose
            // compare-exchange succeeds reports; a forced report goes out regardless.
            if (Interlocked.CompareExchange(ref _lastReport, now, last) != last && !force) return;
            // Rows are capped at the total, so the reported share never exceeds 100 %.
            target.Report(new MoveProgress("copy", Math.Min(Interlocked.Read(ref _rows), rowsTotal), rowsTotal,
                Volatile.Read(ref _tables), tablesTotal));
        }
    }

    /// <summary>
    /// One value that was not stored as it was: key text, column, storage class, the raw UTF-8
    /// bytes and the rule applied (X1, X1-notnull or X2).
    /// </summary>
    private sealed record ValueException(string Pk, string Column, string StorageClass, byte[] Raw, string Rule);
}
