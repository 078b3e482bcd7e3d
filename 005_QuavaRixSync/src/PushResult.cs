namespace QuavaRix.Sync;

/// <summary>Resultado de un paso de push.</summary>
public sealed record PushResult(
    PushOutcome Outcome,
    int Batches = 0,
    int Acked = 0,
    int Rejected = 0,
    DateTimeOffset? RetryAt = null,
    SyncProblem? Problem = null);
