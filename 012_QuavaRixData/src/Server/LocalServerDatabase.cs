using System;
using System.Data.Common;
using Npgsql;

namespace QuavaRix.Data.Server;

/// <summary>
/// The one SQL editing a local PC needs at runtime: create its databases.
/// </summary>
public static class LocalServerDatabase
{
    /// <summary>The options every QuavaRix database is created with.</summary>
    public const string CreateOptions = "TEMPLATE template0 ENCODING 'UTF8' LOCALE_PROVIDER libc "
        + "LC_COLLATE 'C' LC_CTYPE 'C'";

    /// <summary>Creates the database if it does not exist. Returns true when it did.</summary>
    public static bool EnsureExists(LocalServerConfig config, string password, string database)
    {
        // Connects to the postgres maintenance database, since the target may not exist yet;
        // pooling is off so no idle connection stays open.
        var builder = new NpgsqlConnectionStringBuilder(
            config.ConnectionString("postgres", config.OwnerRole, password)) { Pooling = false };
        using var connection = new NpgsqlConnection(builder.ToString());
        connection.Open();

        // CREATE DATABASE has no IF NOT EXISTS, so the catalog is checked first.
        using (var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @d", connection))
        {
            exists.Parameters.AddWithValue("d", database);
            if (exists.ExecuteScalar() is not null) { return false; }
        }

        // CREATE DATABASE cannot take a parameter for its name, so the name is quoted here;
        // copying template0 can be slow, hence the five-minute timeout.
        using var create = new NpgsqlCommand(
            $"CREATE DATABASE {QuoteIdent(database)} {CreateOptions}", connection) { CommandTimeout = 300 };
        create.ExecuteNonQuery();
        return true;
    }

    /// <summary>Double-quotes an identifier so its characters cannot break out of the SQL.</summary>
    internal static string QuoteIdent(string name) =>
        "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
