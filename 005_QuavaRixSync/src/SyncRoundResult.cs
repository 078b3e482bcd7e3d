namespace QuavaRix.Sync;

/// <summary>What came of one sync round.</summary>
public sealed record SyncRoundResult(
    SyncRoundOutcome Outcome,
    TimeSpan NextRunIn,
    PushResult? Push = null,
    PullResult? Pull = null,
    EnrolmentResult? Enrolment = null,
    SyncProblem? Problem = null,
    SnapshotResult? Snapshot = null);
