using QuavaRix.Data;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Migration.CloudRestore;

/// <summary>
/// The install's own identity, read back out of its <c>v2_device</c>. It is what an Install Engine report quotes by <c>§12.7.6</c>, and the row a restored organisation must still have of it.
/// </summary>
public sealed record InstallIdentity(string InstallId, string? MachineId, string CreatedAt, string? AppVersion)
{
    /// <summary>Null when the database cannot be read or has no <c>v2_device</c> — an older database. "No identity" and "unreadable" are one answer here.</summary>
    public static InstallIdentity? Read(string dbPath)
    {
        // A missing path returns null before any connection is attempted, so absence is never an
        // exception.
        if (!File.Exists(dbPath)) return null;
        try
        {
            using SqliteConnection connection = RestoredDatabaseCheck.OpenReadOnly(dbPath);
            if (!SchemaInfo.TableExists(connection, "v2_device")) return null;
            using SqliteCommand command = connection.CreateCommand();
            // If several device rows exist, the one with the earliest created_at is taken as the
            // identity.
            command.CommandText = "SELECT install_id, machine_id, created_at, app_version FROM v2_device ORDER BY created_at LIMIT 1";
            using SqliteDataReader reader = command.ExecuteReader();
            // An empty v2_device gives null, the same answer as a missing table.
            return reader.Read()
                ? new InstallIdentity(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3))
                : null;
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>The install's own identity, over its own command line — the proof a restore's organisation must pass for this install.</summary>
    public static InstallIdentity? Read(AgroDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Read(s =>
        {
            // An older database without v2_device yields null here too, matching the path-based
            // Read.
            if (!s.TableExists("v2_device")) return null;
            DbRow? row = s.QuerySingleOrDefault("SELECT install_id, machine_id, created_at, app_version FROM v2_device ORDER BY created_at LIMIT 1");
            // Text read through TextOrEmpty becomes an empty string when it is missing, never
            // null.
            return row is null ? null : new InstallIdentity(row.TextOrEmpty("install_id"), row.Text("machine_id"), row.TextOrEmpty("created_at"), row.Text("app_version"));
        });
    }
}
