using System.Text.Json.Serialization;
using QuavaRix.Data;
using QuavaRix.Migration.Reconciliation;

namespace QuavaRix.Migration.Bridge;

/// <summary>
/// What the migration tool did and what it found.
/// </summary>
public sealed record MigrationReport(
    string AppVersion,
    string StartedAt,
    string FinishedAt,
    string Outcome,
    long SourceUserVersion,
    string Integrity,
    string BackupZip,
    string BackupCopy,
    string BackupSha256,
    LegacyUpgradeOutcome LegacyUpgrade,
    IReadOnlyList<string> Differences,
    IReadOnlyList<HealthFinding> Findings,
    IReadOnlyDictionary<string, string> FiguresBefore,
    IReadOnlyList<TableDigest.Result> DigestsBefore,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Log,
    MultiCounterReport? MultiCounter = null,
    MoveReport? Move = null);

/// <summary>
/// What the move of the data to the target did: table names, figures and last numbers before and after,
/// and how long each step took.
/// </summary>
public sealed record MoveReport(
    string Target,
    bool Verified,
    IReadOnlyList<MoveTableLine> Tables,
    IReadOnlyDictionary<string, string> FiguresAfter,
    IReadOnlyDictionary<string, string> LastNumbersBefore,
    IReadOnlyDictionary<string, string> LastNumbersAfter,
    int FiguresCompared,
    int LastNumbersCompared,
    IReadOnlyList<string> Differences,
    IReadOnlyList<string> Findings,
    string? LegacyFileRenamedTo,
    IReadOnlyDictionary<string, double> Seconds);
