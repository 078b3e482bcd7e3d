/*
 * Carries a snapshot outcome, an optional retry time and a problem.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Sync;

public sealed record SnapshotResult(SnapshotOutcome Outcome,
    DateTimeOffset? RetryAt = null, SyncProblem? Problem = null);
