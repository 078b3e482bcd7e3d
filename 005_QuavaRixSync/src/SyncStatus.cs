namespace QuavaRix.Sync;

/// <summary>
/// Everything needed to answer "is this outlet in good shape?" at a
/// glance: configured or not, talking or shouting, behind or dropping updates.
///
/// <para>An immutable record describing the synchronisation state at one moment
/// (<see cref="AsOf"/>); consumers read, never write.</para>
///
/// <para>Points in time are <see cref="DateTimeOffset"/>; durations are <see cref="TimeSpan"/>,
/// so a stale "42 minutes" never collides with a "42 seconds" elsewhere.</para>
/// </summary>
public sealed record SyncStatus(
    SyncPhase Phase,
    bool Enabled,
    bool Enrolled,
    string? DeviceId,
    string? TenantName,
    long QueueLength,
    DateTimeOffset? OldestPendingAt,
    TimeSpan? OldestPendingAge,
    DateTimeOffset? LastSuccessAt,
    DateTimeOffset? LastPushAt,
    DateTimeOffset? LastPullAt,
    SyncProblem? LastError,
    SyncProblem? Paused,
    SyncProblem? Warning,
    DateTimeOffset? NextAttemptAt,
    long RejectedCount,
    IReadOnlyList<RejectedEvent> Rejected,
    long PushedSeq,
    long PullCursor,
    bool IsRunning,
    DateTimeOffset AsOf,
    SnapshotProgress? Snapshot = null,
    SyncProblem? CloudCopyRefused = null,
    // Whether changes can also come back down to this outlet, not only travel up.
    bool TwoWay = false,
    // Count of open issues, and of issues that are still unanswered.
    long OpenIssues = 0,
    long Unanswered = 0)
{
    /// <summary>The state shown before anything is known yet —
    /// honest rather than a made-up "In sync".</summary>
    public static SyncStatus Initial(bool enabled) => new(
        Phase: enabled ? SyncPhase.Starting : SyncPhase.Off,
        Enabled: enabled,
        Enrolled: false,
        DeviceId: null,
        TenantName: null,
        QueueLength: 0,
        OldestPendingAt: null,
        OldestPendingAge: null,
        LastSuccessAt: null,
        LastPushAt: null,
        LastPullAt: null,
        LastError: null,
        Paused: null,
        Warning: null,
        NextAttemptAt: null,
        RejectedCount: 0,
        Rejected: Array.Empty<RejectedEvent>(),
        PushedSeq: 0,
        PullCursor: 0,
        IsRunning: false,
        AsOf: DateTimeOffset.MinValue);
}
