namespace QuavaRix.Migration.Reconciliation;

/// <summary>
/// The verdict of a before/after comparison. "Preserved" is not a flag set on purpose: it is derived, so it cannot disagree with the two lists it summarises.
/// </summary>
public sealed record ReconciliationResult(
    IReadOnlyList<string> DigestDifferences,
    IReadOnlyList<string> FinancialDifferences)
{
    /// <summary>
    /// The redeclared properties let a with-expression swap either list, and Preserved follows the
    /// new lists because it is computed on every read, not stored.
    /// </summary>
    public IReadOnlyList<string> DigestDifferences { get; init; } = DigestDifferences;
    public IReadOnlyList<string> FinancialDifferences { get; init; } = FinancialDifferences;

    /// <summary>True only when no table digest and no financial figure differs.</summary>
    public bool Preserved => DigestDifferences.Count == 0 && FinancialDifferences.Count == 0;
}
