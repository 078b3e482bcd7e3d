namespace QuavaRix.Migration.Reconciliation;

/// <summary>
/// One thing a check found wrong: which check, what it is about, a description, and, where the
/// disagreement is about an amount, the stored value and the value computed from the data.
/// </summary>
public sealed record HealthFinding(
    string Check,
    string Subject,
    string Detail,
    decimal? Stored = null,
    decimal? Computed = null);
