using QuavaRix.Data.Engines;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data;

/// <summary>
/// The catalog of a database: its tables, their columns, keys and indexes, and the stamped schema
/// version. A session is asked through its engine's own reader (sqlite_master and PRAGMAs on SQLite,
/// pg_catalog on PostgreSQL, the main PC on a remote workstation); a bare SQLite connection through
/// the SQLite one.
/// </summary>
public static class SchemaInfo
{
    /// <summary>One column as SQLite's <c>table_info</c> describes it; PrimaryKeyIndex is its
    /// 1-based place in the primary key, 0 outside it.</summary>
    public sealed record Column(string Name, string DeclaredType, bool NotNull, string? DefaultValue, int PrimaryKeyIndex);

    /// <summary>One FOREIGN KEY of a table: the table it points at, the columns on either side (To
    /// holds null where the reference names no column) and its actions.</summary>
    public sealed record ForeignKey(string Table, IReadOnlyList<string> From, IReadOnlyList<string?> To, string OnUpdate, string OnDelete);

    /// <summary>One index; Origin is "pk", "u" (a UNIQUE constraint) or "c" (CREATE INDEX).</summary>
    public sealed record Index(string Name, bool Unique, string Origin, IReadOnlyList<string> Columns);

    public static IReadOnlyList<string> Tables(DbSession session) => Reader(session).Tables();

    public static IReadOnlyList<string> Tables(SqliteConnection connection, SqliteTransaction? transaction = null) =>
        Reader(connection, transaction).Tables();

    public static IReadOnlyList<string> TablesInCreationOrder(DbSession session) => Reader(session).TablesInCreationOrder();

    public static bool TableExists(DbSession session, string table) => Reader(session).TableExists(table);

    public static bool TableExists(SqliteConnection connection, string table, SqliteTransaction? transaction = null) =>
        Reader(connection, transaction).TableExists(table);

    public static IReadOnlyList<Column> Columns(DbSession session, string table) => Reader(session).Columns(table);

    public static IReadOnlyList<Column> Columns(SqliteConnection connection, string table, SqliteTransaction? transaction = null) =>
        Reader(connection, transaction).Columns(table);

    public static IReadOnlyList<ForeignKey> ForeignKeys(DbSession session, string table) => Reader(session).ForeignKeys(table);

    public static IReadOnlyList<Index> Indexes(DbSession session, string table) => Reader(session).Indexes(table);

    /// <summary>Every table, the engine's own included, and whether it was declared AUTOINCREMENT.</summary>
    public static IReadOnlyDictionary<string, bool> AutoincrementTables(DbSession session) => Reader(session).Autoincrement();

    public static long UserVersion(DbSession session) => Reader(session).UserVersion();

    public static long UserVersion(SqliteConnection connection, SqliteTransaction? transaction = null) =>
        Reader(connection, transaction).UserVersion();

    public static void SetUserVersion(DbSession session, long version) => Reader(session).SetUserVersion(version);

    /// <summary>Postpone foreign key checks to the commit of the session's transaction.</summary>
    public static void DeferForeignKeys(DbSession session) => Reader(session).DeferForeignKeys();

    private static SchemaReader Reader(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return session.Backend.Schema;
    }

    private static SchemaReader Reader(SqliteConnection connection, SqliteTransaction? transaction)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return new SqliteBackend(connection, transaction).Schema;
    }
}
