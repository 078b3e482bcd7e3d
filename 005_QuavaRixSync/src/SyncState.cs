/*
 * Keeps the sync engine's state as string key/value rows in v2_sync_state, with typed helpers for
 * numbers, UTC times and problems built on Get and Set. Setting null deletes the row, so a missing
 * row means unset, and the readers return a fallback or null when a row is absent or cannot be
 * parsed. Times are written in one fixed UTC form that ParseTime reads back. A problem is stored
 * as a single JSON value, so its code, message and times are always written and cleared together.
 */
using System.Text.Json;
using QuavaRix.Data;

namespace QuavaRix.Sync;

/// <summary>
/// The sync engine's working state, stored in <c>v2_sync_state</c>.
/// </summary>
internal static class SyncState
{
    public const string DeviceId = "sync.device_id";
    public const string TenantId = "sync.tenant_id";
    public const string TenantName = "sync.tenant_name";
    public const string TenantSyncEnabled = "sync.tenant_sync_enabled";
    public const string EnrolledAt = "sync.enrolled_at";

    public const string PushLastSeq = "sync.push.last_seq";
    /// <summary>The uid of the frame currently being pushed, so a retry re-sends the same frame.</summary>
    public const string PushInflight = "sync.push.inflight";
    /// <summary>Prefix for <c>sync.push.seqmap.&lt;localSeq&gt;</c> - the seq the hub allocated.</summary>
    public const string SeqMapPrefix = "sync.push.seqmap.";

    public const string PullCursor = "sync.pull.cursor";
    public const string PullAttempts = "sync.pull.attempts";
    public const string PullNextAttemptAt = "sync.pull.next_attempt_at";

    public const string MirrorSnapshotRequired = "sync.mirror.snapshot_required";
    public const string MirrorUpload = "sync.mirror.upload";
    public const string MirrorAttempts = "sync.mirror.attempts";
    public const string MirrorNextAttemptAt = "sync.mirror.next_attempt_at";
    public const string MirrorSnapshotAt = "sync.mirror.snapshot_at";
    public const string MirrorRefused = "sync.mirror.refused";

    public const string LastPushAt = "sync.last_push_at";
    public const string LastPullAt = "sync.last_pull_at";
    public const string LastError = "sync.last_error";
    public const string Paused = "sync.paused";
    public const string Warning = "sync.warning";
    public const string SubscriptionAnswer = "sync.subscription.answer";
    public const string SubscriptionReadAt = "sync.subscription.read_at";

    // --- operating on state ---

    public static Task WriteAsync(this AgroDatabase db, Action<DbSession> work) =>
        db.WriteAsync(session => { work(session); return true; });

    /// <summary>
    /// The `as string` cast gives null both for a missing row and for a value that is not text, so
    /// callers cannot tell the two apart.
    /// </summary>
    public static string? Get(DbSession s, string key) =>
        s.Scalar("SELECT value FROM v2_sync_state WHERE key = @key", new { key }) as string;

    /// <summary>
    /// Parses with the invariant culture: a stored "42" gives 42, while a missing row or text such
    /// as "4.2" gives the fallback, which is 0 unless another is passed.
    /// </summary>
    public static long GetLong(DbSession s, string key, long fallback = 0) =>
        long.TryParse(Get(s, key), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    public static DateTimeOffset? GetTime(DbSession s, string key) => ParseTime(Get(s, key));

    public static void Delete(DbSession s, string key) =>
        s.Execute("DELETE FROM v2_sync_state WHERE key = @key", new { key });

    public static void Set(DbSession s, string key, string? value)
    {
        // A null value removes the row instead of storing null, which keeps "row absent" as the
        // only form of unset. The upsert keeps one row per key.
        if (value is null) Delete(s, key);
        else s.Execute(
            """
            INSERT INTO v2_sync_state (key, value) VALUES (@key, @value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value
            """,
            new { key, value });
    }

    public static void Set(DbSession s, string key, long value) =>
        Set(s, key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Passing null deletes the key, so a later GetTime returns null.
    /// </summary>
    public static void SetTime(DbSession s, string key, DateTimeOffset? value) =>
        Set(s, key, value is { } t ? Utc(t) : null);

    /// <summary>UTC, to the millisecond, the form <c>DateTimeOffset.TryParse</c> reads back.</summary>
    public static string Utc(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is read as UTC, and the result is normalised to offset zero. Null,
    /// empty or unreadable text gives null.
    /// </summary>
    public static DateTimeOffset? ParseTime(string? text) =>
        DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var t) ? t : null;

    // ---- SyncProblem as one key, so "what is wrong and since when" travels together ----

    private sealed record StoredProblem(string code, string message, string at, string? until);

    /// <summary>
    /// The record's lower-case property names become the JSON field names, because the serializer
    /// is called with default options.
    /// </summary>
    public static void SetProblem(DbSession s, string key, SyncProblem? problem) =>
        Set(s, key, problem is null ? null : JsonSerializer.Serialize(
            new StoredProblem(problem.Code, problem.Message, Utc(problem.At), problem.Until is { } u ? Utc(u) : null)));

    public static SyncProblem? GetProblem(DbSession s, string key)
    {
        var json = Get(s, key);
        // A missing or empty row means no problem is recorded.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            var stored = JsonSerializer.Deserialize<StoredProblem>(json);
            // An unreadable `at` becomes DateTimeOffset.MinValue, so the problem is still
            // returned. Malformed JSON is caught below and gives null, as if no problem were
            // stored.
            return stored is null ? null : new SyncProblem(stored.code, stored.message,
                ParseTime(stored.at) ?? DateTimeOffset.MinValue, ParseTime(stored.until));
        }
        catch (JsonException) { return null; }
    }
}
