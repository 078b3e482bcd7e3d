using System.Data;
using Npgsql;

namespace QuavaRix.Data.Postgres;

/// <summary>The <c>sqlite_compat</c> function library: operators that differ between SQLite and
/// PostgreSQL, implemented as functions with SQLite semantics. SQLite is the specification,
/// Postgres the tenant that proves it (POSTGRES_LOCAL_PLAN §3). The script is embedded in the
/// assembly so the client ships it and installs it on the tenant's database itself.</summary>
internal static class PgCompat
{
    /// <summary>The script's version. Bump it with the script.</summary>
    public const int Version = 4;

    /// <summary>The advisory lock taken while the script or the event triggers install, so that
    /// tenants opening the same database at once do so one after another.</summary>
    private const long InstallLock = 4703818836415042353L;

    /// <summary>
    /// The script and its hash are read once per process; the hash is taken over the LF-normalised
    /// text, so it matches whatever the line endings of the embedded resource.
    /// </summary>
    private static readonly Lazy<(string Script, string Sha256)> Embedded = new(static () =>
    {
        using Stream stream = typeof(PgCompat).Assembly.GetManifestResourceStream(typeof(PgCompat), "sqlite_compat.sql")
            ?? throw new InvalidOperationException("The sqlite_compat script is not embedded in QuavaRix.Data.");
        using StreamReader reader = new(stream, System.Text.Encoding.UTF8);
        // A Unix-built DLL has LF resources; a CRLF checkout differs in bytes, hence in hash.
        string text = reader.ReadToEnd().ReplaceLineEndings("\n");
        return (text, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))));
    });

    public static string Script => Embedded.Value.Script;

    /// <summary>The SHA-256 the <c>installed</c> row records beside the version.</summary>
    public static string ScriptSha256 => Embedded.Value.Sha256;

    /// <summary>The version recorded in the tenant, or 0 when the function library is absent.</summary>
    public static int InstalledVersion(NpgsqlConnection connection, NpgsqlTransaction? transaction = null)
    {
        using NpgsqlCommand exists = new("SELECT to_regclass('sqlite_compat.installed') IS NOT NULL", connection, transaction);
        // A database where the installed table was never created counts as version 0, so Ensure
        // installs into it.
        if (exists.ExecuteScalar() is not bool b || !b) return 0;

        using NpgsqlCommand version = new("SELECT COALESCE(MAX(version), 0) FROM sqlite_compat.installed", connection, transaction);
        // COALESCE makes an empty installed table read as 0 rather than null, so the cast never
        // sees a null.
        return (int)version.ExecuteScalar()!;
    }

    /// <summary>Checks the database, installs the library when the tenant's version is behind,
    /// then adds the schema-version event triggers.</summary>
    public static void Ensure(NpgsqlConnection connection, string schema)
    {
        // The encoding and schema are checked before anything is installed, so an unsuitable
        // database gets no library at all.
        CheckDatabase(connection, schema);
        // This unlocked read only skips the lock in the common case; Install checks the version
        // again under the lock.
        if (InstalledVersion(connection) < Version) Install(connection);

        // The triggers are ensured even when the library was already current, since a
        // non-superuser may have installed it earlier without them.
        EnsureSchemaVersionTriggers(connection);
    }

    /// <summary>Adds the schema-version event triggers unless both exist already or the current
    /// user is no superuser, as PostgreSQL requires for event triggers.</summary>
    internal static void EnsureSchemaVersionTriggers(NpgsqlConnection connection)
    {
        // Either both triggers already exist or the user cannot create event triggers; in both
        // cases there is nothing to do.
        using (NpgsqlCommand current = new("SELECT (SELECT count(*) FROM pg_catalog.pg_event_trigger" +
            " WHERE evtname IN ('quavarix_schema_version', 'quavarix_schema_dropped')) = 2" +
            " OR NOT COALESCE((SELECT rolsuper FROM pg_catalog.pg_roles WHERE rolname = current_user), false)", connection))
        {
            if (current.ExecuteScalar() is bool done && done) return;
        }

        using NpgsqlTransaction t = connection.BeginTransaction();
        // The lock is held for the transaction, so a concurrent tenant waits here until this one
        // commits.
        using (NpgsqlCommand take = new("SELECT pg_advisory_xact_lock(@key)", connection, t))
        {
            take.Parameters.AddWithValue("key", InstallLock);
            take.ExecuteNonQuery();
        }
        using NpgsqlCommand add = new("SELECT sqlite_compat.add_schema_version_triggers()", connection, t);
        add.ExecuteNonQuery();
        t.Commit();
    }

    private static void Install(NpgsqlConnection connection)
    {
        using NpgsqlTransaction t = connection.BeginTransaction();
        using (NpgsqlCommand take = new("SELECT pg_advisory_xact_lock(@key)", connection, t))
        {
            take.Parameters.AddWithValue("key", InstallLock);
            take.ExecuteNonQuery();
        }
        // A second check under the lock: a tenant that waited may find that another one has
        // already installed this version.
        if (InstalledVersion(connection, t) < Version)
        {
            // The script and its installed row commit together, so a failed script leaves the
            // recorded version unchanged.
            using (NpgsqlCommand run = new(Script, connection, t)) run.ExecuteNonQuery();
            using NpgsqlCommand record = new("INSERT INTO sqlite_compat.installed (version, script_sha256) VALUES (@version, @sha)" +
                " ON CONFLICT (version) DO UPDATE SET script_sha256 = excluded.script_sha256, installed_at = now()", connection, t);
            record.Parameters.AddWithValue("version", Version);
            record.Parameters.AddWithValue("sha", ScriptSha256);
            record.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>Text must compare and sort as under SQLite: the database needs UTF-8 encoding
    /// and the libc provider with the <c>C</c> (or <c>POSIX</c>) collation and character type.
    /// The given schema must exist.</summary>
    public static void CheckDatabase(NpgsqlConnection connection, string schema)
    {
        using (NpgsqlCommand encoding = new("SELECT pg_encoding_to_char(d.encoding), d.datcollate, d.datctype, d.datlocprovider::text" +
            " FROM pg_catalog.pg_database d WHERE d.datname = current_database()", connection))
        using (NpgsqlDataReader r = encoding.ExecuteReader())
        {
            // current_database() always names an existing row, so exactly one row is read.
            r.Read();
            string encoding_ = r.GetString(0), collate = r.GetString(1), ctype = r.GetString(2), provider = r.GetString(3);
            // Any other collation or ctype would order text differently from SQLite's byte-wise
            // comparison.
            if (encoding_ != "UTF8" || provider != "c" || collate is not ("C" or "POSIX") || ctype is not ("C" or "POSIX"))
                throw new PostgresDatabaseException($"The database '{connection.Database}' must be created with ENCODING 'UTF8', " +
                    $"LOCALE_PROVIDER libc, LC_COLLATE 'C' and LC_CTYPE 'C' (it has {encoding_}, provider {provider}, " +
                    $"collate {collate}, ctype {ctype}): text would not compare and sort as SQLite's does.");
        }

        using NpgsqlCommand s = new("SELECT 1 FROM pg_catalog.pg_namespace WHERE nspname = @schema", connection);
        s.Parameters.AddWithValue("schema", schema);
        if (s.ExecuteScalar() is null)
            throw new PostgresDatabaseException($"The database '{connection.Database}' has no schema '{schema}'.");
    }
}

public sealed class PostgresDatabaseException(string message, Exception? inner = null) : InvalidOperationException(message, inner);
