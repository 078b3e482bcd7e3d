using System.Collections.Generic;
using QuavaRix.Data.Remote;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Data.Engines;

// One boundary for running SQL against whichever store the program has: a
// local SQLite connection (with its transaction, if any) or a remote executor.
// Rows come back keyed by column either way.
internal abstract class DbBackend
{
    public abstract DbEngineKind Engine { get; }

    /// <summary>
    /// PostgreSQL is the only engine given its own dialect; every other kind is spoken as SQLite.
    /// </summary>
    public SqlDialect Dialect => this.Engine == DbEngineKind.PostgreSql ? SqlDialect.PostgreSql : SqlDialect.Sqlite;

    // The SQLite handles, for features that only run locally; null on any
    // other backend.
    public virtual SqliteConnection? SqliteConnection => null;

    public virtual SqliteTransaction? SqliteTransaction => null;

    // The remote link; null on a local backend.
    public virtual IStatementExecutor? Remote => null;

    /// <summary>
    /// Created once per backend, so catalog questions run on the same connection and transaction as
    /// the statements.
    /// </summary>
    public abstract SchemaReader Schema { get; }

    public abstract IReadOnlyList<DbRow> Query(string sql, object? parameters);

    // The first column of the first row, or null when no row came back.
    public abstract object? Scalar(string sql, object? parameters);

    // The rows changed.
    public abstract int Execute(string sql, object? parameters);

    // The key a fresh row was given, read on the same connection that put it in.
    public abstract long Insert(string sql, object? parameters);

    // Every row, forward-only, as plain values.
    public abstract System.Collections.Generic.IEnumerable<object[]> Stream(string sql);
}

// The catalog, told apart per engine. Callers ask these instead of querying
// either engine's catalog directly, so the same code works over a local file
// and over a remote link.
internal abstract class SchemaReader
{
    /// <summary>
    /// Sorted by name, unlike TablesInCreationOrder, which keeps the order the tables were made in.
    /// </summary>
    public abstract IReadOnlyList<string> Tables();
    public abstract IReadOnlyList<string> TablesInCreationOrder();
    public abstract bool TableExists(string table);
    public abstract IReadOnlyList<SchemaInfo.Column> Columns(string table);
    public abstract IReadOnlyList<SchemaInfo.ForeignKey> ForeignKeys(string table);
    public abstract IReadOnlyList<SchemaInfo.Index> Indexes(string table);

    /// <summary>
    /// Keyed by table name, true where the table was declared AUTOINCREMENT.
    /// </summary>
    public abstract IReadOnlyDictionary<string, bool> Autoincrement();

    /// <summary>
    /// The schema version stored with the database; zero when the engine returns no number.
    /// </summary>
    public abstract long UserVersion();

    public abstract void SetUserVersion(long version);

    /// <summary>
    /// Postpones foreign key checks to commit, so rows can be loaded in any order within one
    /// transaction.
    /// </summary>
    public abstract void DeferForeignKeys();

    // Tables the engine keeps for itself: names longer than "sqlite" that
    // start with it, compared ignoring ASCII case.
    internal static bool IsInternal(string table)
    {
        const string prefix = "sqlite";
        // "sqlite" itself is not counted as internal, only longer names such as "sqlite_sequence".
        if (table.Length <= prefix.Length)
        {
            return false;
        }

        for (int i = 0; i < prefix.Length; i++)
        {
            char c = table[i];
            if (c >= 'A' && c <= 'Z')
            {
                // ASCII upper to lower case: 'S' (83) becomes 's' (115), so "SQLITE_stat1"
                // matches.
                c = (char)(c + 32);
            }

            if (c != prefix[i])
            {
                return false;
            }
        }

        return true;
    }
}
