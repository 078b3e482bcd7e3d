using System;
using System.Collections.Generic;
using QuavaRix.Data;
using Npgsql;

namespace QuavaRix.Migration.ServerBackup;

/// <summary>
/// The database-level surgery a per-database backup happens to need and a snapshot of the whole
/// server does not.
/// </summary>
/// <remarks>
/// Every one of these takes a <c>PostgreSqlTarget</c> and works through its connection string. Npgsql
/// rejects a pooled connection to a database that no longer exists and to one that has been renamed,
/// so the maintenance connections opened here do not pool, and a swap clears every pool before it renames.
/// </remarks>
public static class PgDatabases
{
    /// <summary>
    /// A copy of <paramref name="target"/>'s connection string pointed at another database on the same
    /// server, with pooling turned off.
    /// </summary>
    public static string ConnectionTo(PostgreSqlTarget target, string database = "postgres")
        => new NpgsqlConnectionStringBuilder(target.ConnectionString)
        {
            Database = database,
            Pooling = false,
        }.ToString();

    /// <summary>
    /// The same target with its data moved to another database: the connection string changes and the
    /// schema is kept.
    /// </summary>
    public static PostgreSqlTarget Retarget(PostgreSqlTarget target, string database)
        => DatabaseTarget.PostgreSql(new NpgsqlConnectionStringBuilder(target.ConnectionString) { Database = database }.ToString(),
            target.Schema);

    /// <summary>The database a target names.</summary>
    /// <exception cref="InvalidOperationException">If the connection string names none.</exception>
    public static string NameOf(PostgreSqlTarget target)
        => new NpgsqlConnectionStringBuilder(target.ConnectionString).Database
           ?? throw new InvalidOperationException("The target names no database.");

    /// <summary>Creates <paramref name="name"/> on the server, as its own copy of template0's catalog.</summary>
    public static void Create(PostgreSqlTarget server, string name)
        => Exec(server,
            "CREATE DATABASE " + Quote(name) + " TEMPLATE template0 ENCODING 'UTF8' LOCALE_PROVIDER libc LC_COLLATE 'C' LC_CTYPE 'C'");

    /// <summary>Whether <paramref name="name"/> exists on the server.</summary>
    public static bool Exists(PostgreSqlTarget server, string name)
    {
        using var connection = new NpgsqlConnection(ConnectionTo(server));
        connection.Open();
        // Parameterized, unlike the DDL, because here the name is compared as a value, not used as
        // an identifier.
        using var t = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", connection);
        t.Parameters.AddWithValue("n", name);
        // A missing row makes ExecuteScalar return null, so false means no database has that exact
        // name.
        return t.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Drops <paramref name="name"/>, with the attachments of its connections forced out, which FORCE
    /// does on PostgreSQL 13 and newer.
    /// </summary>
    public static void Drop(PostgreSqlTarget server, string name)
        => Exec(server, "DROP DATABASE IF EXISTS " + Quote(name) + " WITH (FORCE)");

    /// <summary>
    /// Makes <paramref name="replacement"/> the database every future connection reaches, and
    /// <paramref name="live"/> the one renamed to <paramref name="aside"/>, in one commit. The pools
    /// are cleared first.
    /// </summary>
    /// <remarks>
    /// The renames can still lose to a connection that takes a lock on the live name between their
    /// close and the rename, which PostgreSQL reports with SQLSTATE 55006; another close and a bounded
    /// retry settle it.
    /// </remarks>
    public static void Swap(PostgreSqlTarget server, string live, string replacement, string aside, int attempts = 5)
    {
        // With attempts of 1 or less the filter never matches, so the first 55006 propagates:
        // there is always at least one try.
        for (var attempt = 1; ; attempt++)
        {
            // Cleared on every attempt, so a pooled connection opened since the last try is closed
            // too before the renames run again.
            NpgsqlConnection.ClearAllPools();
            try
            {
                using var connection = new NpgsqlConnection(ConnectionTo(server));
                connection.Open();
                using var transaction = connection.BeginTransaction();
                // Live moves aside first so its name is free; renaming the replacement first would
                // collide with the existing live database.
                using (var rename = new NpgsqlCommand(
                    "ALTER DATABASE " + Quote(live) + " RENAME TO " + Quote(aside), connection, transaction))
                    rename.ExecuteNonQuery();
                using (var rename = new NpgsqlCommand(
                    "ALTER DATABASE " + Quote(replacement) + " RENAME TO " + Quote(live), connection, transaction))
                    rename.ExecuteNonQuery();
                // Both renames commit together, so no committed state has the live name missing or
                // held by two databases.
                transaction.Commit();
                return;
            }
            catch (PostgresException ex) when (ex.SqlState == "55006" && attempt < attempts)
            {
                // The transaction was disposed without a commit, so neither rename took effect and
                // the next attempt starts from the original names.
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
            }
        }
    }

    /// <summary>Every database on the server whose name begins with <paramref name="prefix"/>.</summary>
    public static IReadOnlyList<string> Named(PostgreSqlTarget server, string prefix)
    {
        using var connection = new NpgsqlConnection(ConnectionTo(server));
        connection.Open();
        // left(), not LIKE, so an underscore in the prefix stays an underscore.
        using var t = new NpgsqlCommand(
            "SELECT datname FROM pg_database WHERE left(datname, length(@p)) = @p ORDER BY datname", connection);
        t.Parameters.AddWithValue("p", prefix);
        // Rows come back in datname order, so the list is sorted by name.
        using var r = t.ExecuteReader();
        var names = new List<string>();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    /// <summary>An identifier as PostgreSQL quotes one.</summary>
    public static string Quote(string name)
        => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Takes arbitrary SQL, so every caller builds it from Quote()d names; the 600-second timeout
    /// leaves room for a slow CREATE or a forced DROP.
    /// </summary>
    private static void Exec(PostgreSqlTarget server, string sql)
    {
        using var connection = new NpgsqlConnection(ConnectionTo(server));
        connection.Open();
        // CommandTimeout is in seconds, so 600 is ten minutes.
        using var t = new NpgsqlCommand(sql, connection) { CommandTimeout = 600 };
        t.ExecuteNonQuery();
    }
}
