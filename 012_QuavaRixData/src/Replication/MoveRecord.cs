using System.Globalization;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The cloud move's small durable record, on the MAIN database, in <c>v2_sync_state</c>
/// rows whose keys start with <see cref="Prefix"/>.
/// </summary>
public static class MoveRecord
{
    /// <summary>The record's key prefix; one row per record.</summary>
    public const string Prefix = "move.";

    /// <summary>Every record row, keyed by its name without the prefix.</summary>
    public static IReadOnlyDictionary<string, string> Read(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return !session.TableExists("v2_sync_state")
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : session.Query("SELECT key, value FROM v2_sync_state WHERE SUBSTR(key, 1, 5) = 'move.' ORDER BY key", null)
                .ToDictionary(r => r.TextOrEmpty("key")[Prefix.Length..], r => r.TextOrEmpty("value"), StringComparer.Ordinal);
    }

    /// <summary>Every record row, read through the database.</summary>
    public static IReadOnlyDictionary<string, string> Read(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        return database.Read(Read);
    }

    /// <summary>Set or clear (null) entries, also while frozen.</summary>
    public static void Write(AgroDatabase database, IReadOnlyDictionary<string, string?> values)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(values);
        database.WriteWhileFrozen(s =>
        {
            foreach (var (name, value) in values)
            {
                if (value is null)
                {
                    // Clearing a name that has no row deletes nothing and is not an error.
                    s.Execute("DELETE FROM v2_sync_state WHERE key = @key", new { key = Prefix + name });
                }
                else
                {
                    Put(s, Prefix + name, value);
                }
            }

            return true;
        });
    }

    /// <summary>Drop every record row except the named ones and the freeze.</summary>
    public static void Clear(AgroDatabase database, params string[] keep)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Names to keep are given without the prefix, like the names Read returns.
        var kept = keep.Select(k => Prefix + k).ToList();
        database.WriteWhileFrozen(s =>
        {
            if (!s.TableExists("v2_sync_state"))
            {
                // Returning false reports that nothing was there to clear.
                return false;
            }

            foreach (var key in s.Query("SELECT key FROM v2_sync_state WHERE SUBSTR(key, 1, 5) = 'move.'", null)
                .Select(r => r.TextOrEmpty("key")).ToList())
            {
                // The freeze marker shares the prefix, so it is spared explicitly; only a Lift
                // removes it.
                if (!kept.Contains(key, StringComparer.Ordinal) && key != MoveFreeze.Key)
                {
                    s.Execute("DELETE FROM v2_sync_state WHERE key = @key", new { key });
                }
            }

            return true;
        });
    }

    /// <summary>
    /// Blank every legacy password and legacy login hash, so the old fingerprints are
    /// no longer compared after the move.
    /// </summary>
    public static void ForgetLegacyFingerprints(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Uncaptured, so these blanked credentials are not recorded as changes.
        database.WriteUncaptured(s =>
        {
            // Only non-empty values are touched, so rerunning it changes no rows.
            s.Execute("UPDATE users SET password = '' WHERE password <> ''", null);
            if (s.TableExists("v2_user_credentials"))
            {
                s.Execute("UPDATE v2_user_credentials SET legacy_hash = '' WHERE legacy_hash <> ''", null);
            }

            return true;
        });
    }

    /// <summary>
    /// An upsert: writing an existing key replaces its value instead of failing.
    /// </summary>
    internal static void Put(DbSession session, string key, string value) => session.Execute(
        "INSERT INTO v2_sync_state (key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        new { key, value });

    /// <summary>An instant in the form every record row carries — UTC, round-trip, fixed-width.</summary>
    public static string Stamp(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
