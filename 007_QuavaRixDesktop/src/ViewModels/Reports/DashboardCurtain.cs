using System.IO;
using System.Text.Json;
using QuavaRix.Desktop.Startup;
using QuavaRix.Domain.Reports;
using QuavaRix.Legacy;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>
/// Whether the dashboard shows its figures or hides them behind placeholders. The
/// restored decision is <see cref="DashboardPrivacy"/>'s.
///
/// <para>Persisted as a JSON file holding only the switch, written when it changes. When
/// the file is absent or unreadable, the legacy preference seeds the choice.</para>
/// </summary>
public sealed partial class DashboardCurtain
{
    /// <summary>The file the switch is written to, inside the shop's data tree.</summary>
    public const string FileName = "dashboard.json";

    private readonly string _path;
    private bool _hidden;

    /// <summary>
    /// A curtain over a state file, hydrated from it or, when the file gives nothing,
    /// from the legacy preferences. The path is nullable for callers that have no state
    /// tree: the curtain still toggles, it just remembers the choice only for as long as
    /// the process runs.
    /// </summary>
    public DashboardCurtain(string? path, string? legacyPreferences = null)
    {
        // A null path is kept; Save then skips writing and the choice lasts only for the process.
        _path = path;
        // The file wins; legacy preferences are read only when the file yields nothing, and
        // DashboardPrivacy decides the final value from whichever was found.
        _hidden = DashboardPrivacy.Restore(Read(path) ?? ReadLegacy(legacyPreferences));
    }

    /// <summary>
    /// Whether the figures are hidden. Setting it to a new value saves the choice.
    /// </summary>
    public bool FiguresHidden
    {
        get => _hidden;
        set
        {
            // Setting the same value writes nothing, so repeated sets do not rewrite the file.
            if (_hidden == value) return;
            _hidden = value;
            Save();
        }
    }

    /// <summary>
    /// Raised when the curtain is toggled, so every surface displaying a figure can
    /// re-project it.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>Flips the curtain — the gesture a masked figure's eye glyph makes.</summary>
    public void Toggle()
    {
        FiguresHidden = !FiguresHidden;
        // Changed is raised only by Toggle; setting FiguresHidden directly saves the choice but
        // does not notify surfaces.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The choice saved in the file, or <c>null</c> when there is no file or it holds no choice.</summary>
    private static bool? Read(string? path)
    {
        if (path == null || !File.Exists(path)) return null;
        try
        {
            var saved = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(path));
            return saved != null && saved.TryGetValue("dashboard_figures_hidden", out var hidden) ? hidden : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return null;
        }
    }

    /// <summary>The legacy preferences' dashboard choice, or <c>null</c> when no legacy
    /// preferences are given.</summary>
    private static bool? ReadLegacy(string? legacyPreferences) =>
        legacyPreferences == null
            ? null
            : LegacyPreferences.Load(legacyPreferences).DashboardFiguresHidden;

    private void Save()
    {
        if (_path == null) return;
        try
        {
            // The data folder may not exist on first run; creating it lets the first save succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Only the one key is written, so saving replaces the whole file with the current
            // choice.
            File.WriteAllText(_path, JsonSerializer.Serialize(
                new Dictionary<string, bool> { ["dashboard_figures_hidden"] = _hidden }));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // The choice lives in this process for as long as it runs; failing to keep it
            // for the next launch is a nuisance, not a stop.
            AppLog.Warn($"Dashboard curtain: {_path} could not be saved ({ex.Message}).");
        }
    }
}
