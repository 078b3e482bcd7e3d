using QuavaRix.Data.Engines;
using QuavaRix.Data.Remote;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data;

/// <summary>
/// One unit of work on the shop's database: a read, or a write with its transaction. Only
/// <see cref="AgroDatabase"/> makes them (Write, Read and their variants), and every statement the
/// program runs goes through one, whichever engine is underneath: the SQL goes to the session's
/// backend, rows come back as <see cref="DbRow"/>s keyed by column.
/// </summary>
public sealed class DbSession
{
    /// <summary>Actions queued for after a successful commit, in the order they were queued.</summary>
    private List<Action>? _afterCommit;

    internal DbSession(AgroDatabase database, DbBackend backend, bool isWrite)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(backend);
        Database = database;
        Backend = backend;
        IsWrite = isWrite;
    }

    /// <summary>The database this session belongs to: its clock, its settings, its events.</summary>
    public AgroDatabase Database { get; }

    /// <summary>Where the statements run: a SQLite connection, a PostgreSQL one, or the main PC's link.</summary>
    internal DbBackend Backend { get; }

    /// <summary>True for a write session; a read session refuses every change.</summary>
    public bool IsWrite { get; }

    /// <summary>Which engine the statements run on.</summary>
    public DbEngineKind Engine => Backend.Engine;

    /// <summary>The SQL spelling of the engine underneath.</summary>
    public SqlDialect Dialect => Backend.Dialect;

    /// <summary>
    /// The SQLite connection, for the few features that work on the file itself. A PostgreSQL
    /// database and a remote workstation have none.
    /// </summary>
    public SqliteConnection Connection => Backend.SqliteConnection
        ?? (Backend.Remote is not null
            ? throw new MainCounterOnlyException("Working on the database file")
            : throw new Postgres.SqliteFileOnlyException("Working on the database file"));

    /// <summary>The SQLite transaction of a write session; null in a read session and off SQLite.</summary>
    public SqliteTransaction? Transaction => Backend.SqliteTransaction;

    /// <summary>The link to the main PC's database on a remote workstation; null on a local database.</summary>
    public IStatementExecutor? Remote => Backend.Remote;

    /// <summary>True when the statements go over the network to the main PC.</summary>
    public bool IsRemote => Backend.Remote is not null;

    /// <summary>
    /// True once PostgreSQL has aborted this session's transaction: a statement failed, and nothing
    /// after it runs or commits.
    /// </summary>
    public bool IsAborted => Backend is Postgres.PgBackend { Aborted: true };

    /// <summary>Who this write is on behalf of (a counter's id), handed to <see cref="AgroDatabase.Committed"/>.</summary>
    public string? CommitOrigin { get; set; }

    /// <summary>
    /// The tables this write changed, when the writer keeps track of them; null when it does not.
    /// </summary>
    public HashSet<string>? ChangedTables { get; set; }

    /// <summary>True once an outbox event was appended in this session.</summary>
    public bool AppendedOutbox { get; set; }

    /// <summary>What the sync applier notes for the feed about the change it is applying.</summary>
    internal object? SyncNote { get; set; }

    /// <summary>Refuse a change outside a write session.</summary>
    public void EnsureWrite()
    {
        if (!IsWrite)
            throw new InvalidOperationException("This change must run inside a write session; a read session cannot save anything.");
    }

    /// <summary>Every row the query returns, in order.</summary>
    public List<DbRow> Query(string sql, object? parameters = null)
    {
        IReadOnlyList<DbRow> rows = Backend.Query(sql, parameters);
        return rows as List<DbRow> ?? [.. rows];
    }

    /// <summary>The first row the query returns, or null when it returns none.</summary>
    public DbRow? QuerySingleOrDefault(string sql, object? parameters = null) =>
        Backend.Query(sql, parameters).FirstOrDefault();

    /// <summary>The first column of the first row, or null when no row came back.</summary>
    public object? Scalar(string sql, object? parameters = null)
    {
        object? value = Backend.Scalar(sql, parameters);
        return value is DBNull ? null : value;
    }

    /// <summary>A change; returns the rows it changed.</summary>
    public int Execute(string sql, object? parameters = null)
    {
        EnsureWrite();
        return Backend.Execute(sql, parameters);
    }

    /// <summary>An insert; returns the key the new row was given.</summary>
    public long Insert(string sql, object? parameters = null)
    {
        EnsureWrite();
        return Backend.Insert(sql, parameters);
    }

    /// <summary>The tables of the database, sorted by name, without the engine's own.</summary>
    public IReadOnlyList<string> Tables() => Backend.Schema.Tables();

    public bool TableExists(string table) => Backend.Schema.TableExists(table);

    public IReadOnlyList<SchemaInfo.Column> Columns(string table) => Backend.Schema.Columns(table);

    /// <summary>Whether the table has the column, its name compared as SQLite does, ignoring case.</summary>
    public bool ColumnExists(string table, string column) =>
        Columns(table).Any(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Run <paramref name="work"/> inside a savepoint: when it throws, its own changes are rolled
    /// back and the rest of the transaction carries on (PostgreSQL would otherwise abort all of it);
    /// the exception still reaches the caller.
    /// </summary>
    public void Savepoint(string name, Action work)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(work);
        Backend.Execute("SAVEPOINT " + name, null);
        try
        {
            work();
        }
        catch
        {
            try
            {
                Backend.Execute("ROLLBACK TO SAVEPOINT " + name, null);
                Backend.Execute("RELEASE SAVEPOINT " + name, null);
            }
            catch (Exception rollback) when (rollback is SqliteException or Npgsql.NpgsqlException or InvalidOperationException)
            {
                // the transaction is gone already; the work's own failure is the one to report
            }
            throw;
        }
        Backend.Execute("RELEASE SAVEPOINT " + name, null);
    }

    /// <summary>Queue an action to run once this write has committed; a rollback drops it.</summary>
    public void AfterCommit(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        (_afterCommit ??= []).Add(action);
    }

    /// <summary>
    /// Note that this session appended to the outbox, so the commit tells the outbox's listeners
    /// (once, however many events were appended).
    /// </summary>
    public void MarkOutboxAppended()
    {
        if (AppendedOutbox) return;
        AppendedOutbox = true;
        AfterCommit(Database.NotifyOutboxCommitted);
    }

    /// <summary>
    /// Run the queued after-commit actions. The write has committed already, so a failing action
    /// costs neither the write nor the actions after it.
    /// </summary>
    internal void RunAfterCommit()
    {
        if (_afterCommit is not { } actions) return;
        _afterCommit = null;
        foreach (Action action in actions)
        {
            try { action(); }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // the save stands; see AgroDatabase.RaiseCommitted for the same rule
            }
        }
    }
}
