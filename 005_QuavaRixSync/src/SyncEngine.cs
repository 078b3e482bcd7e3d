using System.Buffers.Binary;
using QuavaRix.Data;
using QuavaRix.Data.Replication;

namespace QuavaRix.Sync;

/// <summary>Why a push round ended.</summary>
public enum PushOutcome
{
    /// <summary>Nothing was queued, so nothing was sent.</summary>
    Idle,

    /// <summary>The queue is now empty.</summary>
    Drained,

    /// <summary>The batch limit was reached with more still waiting; push again now.</summary>
    More,

    /// <summary>The Cloud is unreachable; the queue is intact and being retried.</summary>
    BackingOff,

    /// <summary>No credential or no migrated shop - pushing right now would fail.</summary>
    NeedsEnrolment,

    /// <summary>An account or filing is being rewound; the queue is kept, not sent.</summary>
    Paused,
}

/// <summary>Why a pull round ended.</summary>
public enum PullOutcome
{
    /// <summary>
    /// UpToDate ends the pull loop; More means another page is waiting and the pull should run
    /// again now.
    /// </summary>
    UpToDate,
    More,
    /// <summary>
    /// The enrolment is not settled yet, so a pull would find nothing to talk to.
    /// </summary>
    NotSettled,
    BackingOff,
    NeedsEnrolment,
    Paused,
    ApplyFailed,
}

/// <summary>Where the first upload of a shop's data stands.</summary>
public enum SnapshotOutcome
{
    /// <summary>
    /// Snapshot states run from waiting through upload and import to Live; the last three are ways
    /// the upload stopped.
    /// </summary>
    NotNeeded,
    WaitingForPush,
    Uploading,
    Importing,
    Live,
    BackingOff,
    NeedsEnrolment,
    Refused,
}

/// <summary>What applying one pulled event did to local data.</summary>
public enum ApplyOutcome
{
    Applied,
    Ignored,
    Deferred,
}

/// <summary>What the sync surface currently shows.</summary>
public enum SyncPhase
{
    Off,
    Starting,
    Syncing,
    NotEnrolled,
    Paused,
    Waiting,
    Idle,
}

/// <summary>What one round of work ended as, for the supervisor's status surface.</summary>
public enum SyncRoundOutcome
{
    /// <summary>Another round was already running; this one did nothing.</summary>
    AlreadyRunning,

    /// <summary>The supervisor tick saw the feature off and stopped there.</summary>
    Disabled,

    /// <summary>An account or filing is being rewound; non-essential traffic stopped.</summary>
    Paused,

    /// <summary>No credential or no settled enrolment - there is nothing to talk to yet.</summary>
    NotEnrolled,

    /// <summary>The round ran to its own per-phase stopping condition.</summary>
    Completed,

    /// <summary>The push could not get through; the queue waits for its retry time.</summary>
    BackingOff,

    /// <summary>The token was signalled; the round is unwinding at a safe point.</summary>
    Cancelled,

    /// <summary>The round raised an unexpected error.</summary>
    Failed,
}

/// <summary>
/// Runs against an open session, so an applier's writes belong to whatever transaction the caller
/// holds.
/// </summary>
public interface ISyncEventApplier
{
    /// <summary>
    /// Deferred means the event could not be applied yet and is expected to come round again;
    /// Ignored means it was seen and left out on purpose.
    /// </summary>
    ApplyOutcome Apply(DbSession session, PulledEvent pulled);
}

public interface IFeedSource
{
    /// <summary>
    /// The tuple carries both a page and an error; callers decide which one counts from the error.
    /// </summary>
    Task<(FeedPage? Page, ApiError? Error)> ReadAsync(long cursor, int limit, CancellationToken ct);
}

/// <summary>
/// These strings are compared by exact value against server and client codes, so changing one
/// breaks matching on the other side.
/// </summary>
public static class SyncCodes
{
    public const string SeqGap = "sync.seq_gap";
    public const string SeqAlreadyUsed = "sync.seq_already_used";
    public const string SyncDisabled = "sync.disabled";
    public const string ShopHasCloudData = "snapshot.shop_has_data";
    public const string DeviceMismatch = "sync.device_mismatch";
    public const string BatchTooLarge = "sync.batch_too_large";
    public const string BatchIdReused = "sync.batch_id_reused";
    public const string LicenceInvalid = "device.licence_invalid";
    /// <summary>
    /// Unlike most codes here, this one has no area prefix.
    /// </summary>
    public const string RateLimited = "rate_limited";
    public const string ValidationFailed = "validation.failed";
    /// <summary>
    /// Codes with the "client." prefix are raised locally and never come from the server.
    /// </summary>
    public const string EventTooLarge = "client.event_too_large";
    public const string PayloadInvalid = "client.payload_invalid";
    public const string EnvelopeInvalid = "client.envelope_invalid";
    public const string ResultMissing = "client.result_missing";
    public const string ResultUnknown = "client.result_unknown";
    public const string RewindIncomplete = "sync.rewind_incomplete";
    public const string NotActivated = "sync.not_activated";
    public const string NotMigrated = "sync.not_migrated";
    public const string ApplyFailed = "sync.apply_failed";
    public const string NotSettled = "sync.not_settled";
    public const string Unexpected = "sync.unexpected";
}
