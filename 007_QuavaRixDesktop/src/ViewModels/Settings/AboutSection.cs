using System.Threading.Tasks;
using QuavaRix.Desktop.Services;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// The About section (v1 SettingsPage SSoundExpander: software facts, then
/// SAboutExtra — mobile app, updates, cloud sync/restore/move, licence — and
/// the two danger cards).
/// </summary>
public sealed class AboutSection
{
    public AboutSection(SettingsViewModel page)
    {
        // Mobile, licence, reset, export and data-check cards are built fresh for this section,
        // while update, sync, restore and move are the page's own instances, shared with it.
        Mobile = new MobileAppCard(page);
        Update = page.UpdateCard;
        Sync = page.SyncCard;
        Restore = page.RestoreCard;
        Move = page.MoveCard;
        Licence = new LicenceCard(page);
        Reset = new ResetDataCard(page);
        ExportBack = new ExportBackCard(page);
        DataCheck = new DataCheckCard(page);

        // The Info rows are computed once here, so the Database row keeps the backend that was in
        // effect when this section was built.
        Info =
        [
            new InfoRow("Software", "QuavaRix"),
            new InfoRow("Version", Company.Version),
            new InfoRow("Database", DatabaseLine(page.Backend.OnServer)),
            new InfoRow("Platform", "Windows Desktop"),
        ];
    }

    public MobileAppCard Mobile { get; }
    public UpdateCard Update { get; }
    public CloudSyncCard Sync { get; }
    public CloudRestoreCard Restore { get; }
    public CloudMoveCard Move { get; }
    public LicenceCard Licence { get; }
    public ResetDataCard Reset { get; }
    public ExportBackCard ExportBack { get; }
    public DataCheckCard DataCheck { get; }
    public IReadOnlyList<InfoRow> Info { get; }

    /// <summary>
    /// The cards load one after another, so a failure in the licence load skips the phone and
    /// update loads.
    /// </summary>
    public async Task LoadAsync()
    {
        await Licence.LoadAsync();
        await Mobile.LoadPhonesAsync();
        await Update.LoadAsync();
    }

    /// <summary>The About card's Database row: where the records actually are.</summary>
    public static string DatabaseLine(bool onPostgreSql) => (onPostgreSql ? "PostgreSQL" : "SQLite") + " (offline-first)";

    /// <summary>v1 SSoundExpander website + Copyright: rows with no controls,
    /// read off About rather than off a settings record.</summary>
    public string Copyright => "© 2026 Fenrelia Technologies. All rights reserved.";
    public string Website => "www.shopvendor.example";
    public string Phone => "+00-000-0000000";
    public string Email => "support@shopvendor.example";
    public string Facebook => "facebook.com/shopvendor";
}

/// <summary>A label-value row.</summary>
public sealed record InfoRow(string Label, string Value);
