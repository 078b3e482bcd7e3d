using QuavaRix.Migration.CloudRestore;

namespace QuavaRix.Desktop.Services;

/// <summary>What the restore left behind.</summary>
public sealed record RestoreSummary(
    long Rows,
    int Tables,
    IReadOnlyList<RestoreFigureLine> Figures,
    string AdminUsername,
    string SafetyCopy,
    string SafetyZip);
