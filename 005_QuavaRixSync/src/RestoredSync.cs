using QuavaRix.Data;

namespace QuavaRix.Sync;

/// <summary>
/// Keeps this PC's sync identity when a restored database replaces the local one.
///
/// <para>
/// The enrolment rows are read before the swap and written back afterwards; every other
/// <c>sync.*</c> value is removed and set from the server's completion answer.
/// </para>
/// </summary>
public static class RestoredSync
{
    public const string RestoreId = "sync.restore.id";
    public const string RestoredAt = "sync.restore.at";

    /// <summary>
    /// Reads this device's enrolment rows, if the sync state table exists.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Enrolment(AgroDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Returns an empty map on a database without v2_sync_state, so a fresh install yields
        // nothing to carry over. Keys with no value are left out rather than stored as null.
        return db.Read(s =>
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!s.TableExists("v2_sync_state"))
            {
                return result;
            }
            foreach (var key in EnrolmentKeys)
            {
                var value = SyncState.Get(s, key);
                if (value is not null)
                {
                    result[key] = value;
                }
            }
            return result;
        });
    }

    /// <summary>
    /// Drops every <c>sync.*</c> row from <c>v2_sync_state</c>, puts this device's enrolment back,
    /// then writes the server's values, enables local sync and records the restore marker.
    /// </summary>
    public static void Apply(DbSession s, RestoreCompletion completion, IReadOnlyDictionary<string, string> enrolment, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(completion);

        // This deletes every sync.* row, including the restored copy's enrolment and cursors,
        // which belong to the other PC's history. Only the entries saved in enrolment and the
        // server's values follow.
        s.Execute("DELETE FROM v2_sync_state WHERE " + s.Dialect.Like("key", "'sync.%'"));
        // Enrolment is written before the server's values, so the completion's device and tenant
        // ids overwrite any that were saved.
        foreach (var (key, value) in enrolment)
        {
            SyncState.Set(s, key, value);
        }
        SyncState.Set(s, "sync.device_id", completion.DeviceId);
        SyncState.Set(s, "sync.tenant_id", completion.TenantId);
        // The server's own answer, not the source row's value.
        SyncState.Set(s, "sync.push.last_seq", completion.BaseSeq);
        SyncState.Set(s, "sync.pull.cursor", completion.PullCursor);
        // Sync is switched on after the restore, whatever the saved enrolment held.
        SyncState.Set(s, "sync.local_enabled", "1");
        SyncState.Set(s, RestoreId, completion.RestoreId);
        SyncState.SetTime(s, RestoredAt, now);
    }

    /// <summary>
    /// These keys identify this PC and its tenant. Any other sync.* key is not carried across a
    /// restore.
    /// </summary>
    private static readonly string[] EnrolmentKeys =
    {
        "sync.device_id", "sync.tenant_id", "sync.tenant_name", "sync.tenant_sync_enabled", "sync.enrolled_at",
    };
}

/// <summary>
/// Error codes of a restore, and the sentences shown for them.
/// </summary>
public static class RestoreCodes
{
    /// <summary>This PC holds no token.</summary>
    public const string NotEnrolled = "restore.not_enrolled";

    /// <summary>
    /// A part failed its checksum on every download attempt.
    /// </summary>
    public const string PartCorrupt = "restore.part_corrupt";

    /// <summary>
    /// The downloaded snapshot is stale.
    /// </summary>
    public const string Stale = "restore.stale";

    /// <summary>
    /// The message to show for <paramref name="code"/>: a local sentence for some codes, otherwise
    /// <paramref name="fallback"/>.
    /// </summary>
    public static string Describe(string code, string fallback) => code switch
    {
        "restore.mirror_empty" =>
            "QuavaRix Cloud has no copy of this shop yet. Its data reaches the cloud once Cloud Sync is on and the first upload has finished.",
        "restore.writer_active" => fallback,
        "network.unreachable" or "network.timeout" or "network.io" =>
            "QuavaRix Cloud could not be reached. Check the internet connection and try again.",
        _ => fallback,
    };
}
