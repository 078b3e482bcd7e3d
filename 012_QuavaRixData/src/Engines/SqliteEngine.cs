using QuavaRix.Data.Remote;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Data.Engines;

internal sealed class SqliteEngine : DbEngine
{
    private readonly string _connectionString;

    public SqliteEngine(string path)
    {
        this.Path = path;
        // Pooling keeps connections open between uses, which is why ReleaseConnections exists to
        // drop them.
        this._connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
            ForeignKeys = true,
            DefaultTimeout = 30,
        }.ToString();
    }

    public string Path { get; }

    public override DbEngineKind Kind => DbEngineKind.Sqlite;

    public override string Description => this.Path;

    public override SqliteConnection OpenSqlite()
    {
        var connection = new SqliteConnection(this._connectionString);
        connection.Open();
        // Applied after Open on every connection, including pooled ones handed out again, since
        // the settings live on the connection.
        ApplyPragmas(connection);
        return connection;
    }

    // Each connection carries its own copy of every per-connection pragma, so
    // they are set on every opening: foreign keys on, a busy timeout, a full
    // fsync before a commit is reported, and a rollback journal.
    internal static void ApplyPragmas(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Five seconds here replaces the thirty-second command timeout as the wait on a locked
        // file, while command timeouts stay at thirty.
        command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000; PRAGMA synchronous = FULL; PRAGMA journal_mode = DELETE;";
        command.ExecuteNonQuery();
    }

    public override EngineConnection OpenRead() => new Read(this.OpenSqlite());

    public override EngineWrite BeginWrite()
    {
        SqliteConnection connection = this.OpenSqlite();
        try
        {
            // deferred: false takes the write lock at BEGIN, so a busy file fails here instead of
            // partway through the writes.
            return new Write(connection, connection.BeginTransaction(deferred: false));
        }
        catch
        {
            connection.Dispose(); // into the pool, never the garbage collector's hands
            throw;
        }
    }

    // Clears the pool of idle connections to this file.
    public override void ReleaseConnections()
    {
        using var maintenance = new SqliteConnection(this._connectionString);
        // ClearPool needs a connection with the same string to find the pool; this one is never
        // opened.
        SqliteConnection.ClearPool(maintenance);
    }

    private sealed class Read : EngineConnection
    {
        private readonly SqliteConnection _connection;

        public Read(SqliteConnection connection)
        {
            this._connection = connection;
            this.Backend = new SqliteBackend(this._connection, null);
        }

        public override DbBackend Backend { get; }

        public override void Dispose() => this._connection.Dispose();
    }

    private sealed class Write : EngineWrite
    {
        private readonly SqliteConnection _connection;
        private readonly SqliteTransaction _transaction;
        private readonly long _changesBefore;

        public Write(SqliteConnection connection, SqliteTransaction transaction)
        {
            this._connection = connection;
            this._transaction = transaction;

            // total_changes counts INSERT/UPDATE/DELETE rows since the connection
            // opened - everything the transaction's own statements have touched,
            // triggers included (they fire inside the same statement).
            this._changesBefore = SQLitePCL.raw.sqlite3_total_changes(connection.Handle);
            this.Backend = new SqliteBackend(connection, transaction);
        }

        public override DbBackend Backend { get; }

        /// <summary>
        /// Compares against the count taken at construction, so changes made before the transaction
        /// began do not count.
        /// </summary>
        public override bool Changed() => SQLitePCL.raw.sqlite3_total_changes(this._connection.Handle) != this._changesBefore;

        public override void Commit() => this._transaction.Commit();

        public override void Rollback() => this._transaction.Rollback();

        public override void Dispose()
        {
            // The transaction is disposed first because it belongs to the connection; disposing an
            // uncommitted one rolls it back.
            this._transaction.Dispose();
            this._connection.Dispose();
        }
    }
}
