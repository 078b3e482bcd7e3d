using QuavaRix.Data;

namespace QuavaRix.Migration.Reconciliation;

/// <summary>Every observable fact about one database, captured read-only.</summary>
public sealed record DatabaseState(
    string Path,
    long UserVersion,
    string Integrity,
    IReadOnlyList<TableDigest.Result> Digests,
    FinancialSnapshot Snapshot,
    IReadOnlyList<HealthFinding> Findings);
