namespace QuavaRix.Domain.Recovery;

/// <summary>A customer at or above the high-risk score line, with the balance and the open promise.</summary>
public sealed record HighRiskWarning(
    long CustomerId,
    string CustomerName,
    int Score,
    int BrokenPromises,
    decimal Balance,
    DateTime? OpenPromise,
    int? PromiseDaysLate);
