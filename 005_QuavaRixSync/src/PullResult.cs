using System;

namespace QuavaRix.Sync;

/// <summary>What one pull round accomplished.</summary>
public sealed record PullResult(
    PullOutcome Outcome,
    int Pages = 0,
    int Received = 0,
    int Recorded = 0,
    int Skipped = 0,
    long Cursor = 0,
    DateTimeOffset? RetryAt = null,
    SyncProblem? Problem = null);
