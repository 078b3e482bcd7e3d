/*
 * Records a database migration's bookkeeping in six tables inside one PostgreSQL schema. CreateDdl
 * builds those tables, and the other methods read or write them on a caller's connection and
 * optional transaction. The state table holds plain key/value pairs: one reader reads it all, and
 * findings are the values whose keys carry a fixed prefix. ReadState and MasterTables check that
 * their table exists first, while Copies queries the progress table directly.
 */
using System.Data;
using System.Text;
using QuavaRix.Data;
using Dapper;
using Npgsql;

namespace QuavaRix.Migration.Move;

public enum PgType
{
    Bigint,
    Double,
    Text,
    Bytea
}

public static class MoveStore
{
    public const string Format = "1";

    public const string State = "sqlite_move_state";
    public const string Master = "sqlite_move_master";
    public const string Sequence = "sqlite_move_sequence";
    public const string Progress = "sqlite_move_progress";
    public const string Columns = "sqlite_move_columns";
    public const string Exceptions = "sqlite_move_exceptions";

    /// <summary>
    /// The names are in the same order as the CREATE TABLE statements in CreateDdl.
    /// </summary>
    public static readonly IReadOnlyList<string> Tables =
    [
        State, Master, Sequence, Progress, Columns, Exceptions
    ];

    /// <summary>
    /// Plain CREATE TABLE statements joined by semicolons, so running them where any of these
    /// tables already exists fails.
    /// </summary>
    internal static string CreateDdl(string schema)
    {
        var s = PostgresMove.Q(schema);

        return $"""
CREATE TABLE {s}.{State} (key text PRIMARY KEY, value text);
CREATE TABLE {s}.{Master} (seq integer PRIMARY KEY, type text NOT NULL, name text NOT NULL, tbl_name text NOT NULL, sql text);
CREATE TABLE {s}.{Sequence} (name text PRIMARY KEY, seq bigint NOT NULL);
CREATE TABLE {s}.{Progress} (tbl text PRIMARY KEY, rows bigint NOT NULL, source_digest text NOT NULL, exceptions bigint NOT NULL, copied_at timestamptz NOT NULL DEFAULT now());
CREATE TABLE {s}.{Columns} (tbl text NOT NULL, col text NOT NULL, declared text NOT NULL, pg_type text NOT NULL, rule text NOT NULL, PRIMARY KEY (tbl, col));
CREATE TABLE {s}.{Exceptions} (tbl text NOT NULL, pk text NOT NULL, col text NOT NULL, storage_class text NOT NULL, raw bytea NOT NULL, rule text NOT NULL, PRIMARY KEY (tbl, pk, col))
""";
    }

    // An absent state table is an empty state, not an error.
    public static Dictionary<string, string> ReadState(NpgsqlConnection pg, string schema,
        NpgsqlTransaction? tx = null)
    {
        // Ordinal comparison makes state keys case-sensitive.
        var state = new Dictionary<string, string>(StringComparer.Ordinal);

        using (var exists = new NpgsqlCommand("SELECT to_regclass(@t) IS NOT NULL", pg, tx))
        {
            exists.Parameters.AddWithValue("t", PostgresMove.Q(schema) + "." + State);
            // Returns the empty dictionary before the SELECT below, which would fail on a missing
            // table.
            if (exists.ExecuteScalar() is not true) return state;
        }

        using var read = new NpgsqlCommand($"SELECT key, value FROM {PostgresMove.Q(schema)}.{State}", pg, tx);
        using var reader = read.ExecuteReader();
        while (reader.Read())
            state[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);

        return state;
    }

    public static Dictionary<string, string> ReadState(PostgreSqlTarget target)
    {
        using var pg = PostgresMove.Open(target, false);
        return ReadState(pg, target.Schema);
    }

    // Upsert one state value.
    public static void SetState(NpgsqlConnection pg, string schema, string key, string value,
        NpgsqlTransaction? tx = null)
    {
        using var cmd = new NpgsqlCommand(
            $"INSERT INTO {PostgresMove.Q(schema)}.{State} VALUES (@k, @v) "
            + "ON CONFLICT (key) DO UPDATE SET value = excluded.value", pg, tx);
        cmd.Parameters.AddWithValue("k", key);
        cmd.Parameters.AddWithValue("v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts ordinary and partitioned tables, views, materialized views, sequences and foreign
    /// tables. It matches the schema name exactly as given, unquoted.
    /// </summary>
    internal static long RelationCount(NpgsqlConnection pg, string schema)
    {
        using var cmd = new NpgsqlCommand(
            "SELECT COUNT(*) FROM pg_catalog.pg_class c "
            + "JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace "
            + "WHERE n.nspname = @s AND c.relkind IN ('r', 'p', 'v', 'm', 'S', 'f')", pg);
        cmd.Parameters.AddWithValue("s", schema);

        // COUNT(*) yields bigint, which Npgsql returns as long.
        return (long)cmd.ExecuteScalar()!;
    }

    public static Dictionary<string, TableCopy> Copies(NpgsqlConnection pg, string schema,
        NpgsqlTransaction? tx = null)
    {
        // Unlike ReadState, this does not check that the progress table exists, so the query
        // throws if it is missing.
        using var cmd = new NpgsqlCommand(
            $"SELECT tbl, rows, source_digest, exceptions FROM {PostgresMove.Q(schema)}.{Progress}", pg, tx);
        using var reader = cmd.ExecuteReader();

        var copies = new Dictionary<string, TableCopy>(StringComparer.Ordinal);
        while (reader.Read())
            copies[reader.GetString(0)] = new TableCopy(reader.GetString(0), reader.GetInt64(1),
                reader.GetString(2), reader.GetInt64(3));

        return copies;
    }

    /// <summary>
    /// Keys are sorted ordinally, so "finding_10" comes before "finding_2".
    /// </summary>
    internal static List<string> Findings(NpgsqlConnection pg, string schema) =>
        ReadState(pg, schema)
            .Where(p => p.Key.StartsWith("finding_", StringComparison.Ordinal))
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Value)
            .ToList();

    // The source's own master, read from the target.
    internal static List<string> MasterTables(NpgsqlConnection pg, string schema)
    {
        using var exists = new NpgsqlCommand("SELECT to_regclass(@t) IS NOT NULL", pg);
        exists.Parameters.AddWithValue("t", PostgresMove.Q(schema) + "." + Master);
        // With no master table, the result is an empty list rather than an error.
        if (exists.ExecuteScalar() is not true) return [];

        // The backslash escapes the underscore in LIKE, so only names starting with a literal
        // "sqlite_" are left out. Rows come back in seq order.
        using var cmd = new NpgsqlCommand(
            $"SELECT name FROM {PostgresMove.Q(schema)}.{Master} WHERE type = 'table' "
            + "AND name NOT LIKE 'sqlite\\_%' ORDER BY seq", pg);
        using var reader = cmd.ExecuteReader();

        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));

        return names;
    }
}
