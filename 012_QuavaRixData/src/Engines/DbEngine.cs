using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Engines;

// The durable storage, and the seam everything else crosses: a SQLite file on
// this PC or a hosted server. Connections, transactions and the catalog are
// asked of the engine.
internal abstract class DbEngine
{
    public abstract DbEngineKind Kind { get; }

    // The place this engine is, for messages a person reads.
    public abstract string Description { get; }

    // An opened SQLite connection.
    public abstract Microsoft.Data.Sqlite.SqliteConnection OpenSqlite();

    // Lets go of idle connections this engine keeps pooled.
    public abstract void ReleaseConnections();

    /// <summary>
    /// Does nothing by default; engines override it where they have something to drop.
    /// </summary>
    public virtual void Forget()
    {
    }

    // Whether the transaction with this id was committed; null when the engine
    // keeps no such record.
    public virtual bool? Committed(string xid) => null;

    // One read-capable view onto the store.
    public abstract EngineConnection OpenRead();

    // A connection with a transaction begun on it.
    public abstract EngineWrite BeginWrite();
}

// A borrowed connection onto the store, disposed once per use.
internal abstract class EngineConnection : IDisposable
{
    // The backend that runs statements on this connection. Valid for the
    // connection's lifetime only.
    public abstract DbBackend Backend { get; }

    /// <summary>
    /// Gives the connection back; the Backend must not be used afterwards.
    /// </summary>
    public abstract void Dispose();
}

// A connection with its transaction.
internal abstract class EngineWrite : EngineConnection
{
    // Whether the transaction has written anything yet.
    public abstract bool Changed();

    /// <summary>
    /// Commit and Rollback end the transaction; Dispose still has to run afterwards.
    /// </summary>
    public abstract void Commit();

    public abstract void Rollback();
}
