/*
 * Drives the Settings page. It shows a menu of sections; each section is built on first open and
 * then cached by key. Every section's inputs come from one shared list of fields keyed by setting
 * name. LoadPageAsync reads all stored settings into a snapshot before opening a section, so Field
 * can seed each new field from that snapshot. Save trims every field, checks numeric bounds and
 * writes all the fields in one SetAll call, then rereads the snapshot and notifies the session
 * refresher. On a till, Save only shows a note, and the shop-wide sections report themselves
 * read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Printing.Printers;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.AutoUpdate;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Services.WhatsApp;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Urdu;
using QuavaRix.Domain.WhatsApp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// The Settings page: a side menu of sections, each built on first open, sharing one set of
/// fields that the Save button writes together. On a till the shop sections are read-only.
/// </summary>
[Page("settings")]
public sealed partial class SettingsViewModel : SystemPageViewModel
{
    private readonly IFileDialogs _files;
    private readonly IPrinterCatalog _printers;
    private readonly SessionRefresher _session;
    private readonly CounterSettings? _counters;
    private readonly IWhatsAppLink? _whatsApp;
    /// <summary>
    /// The invoice sequence text as it stood when its field was created. Save hands it to
    /// SettingsForm.ToSave along with the currently stored sequence.
    /// </summary>
    private string? _seqAtLoad;

    /// <summary>
    /// The displayed section object. Changing it re-raises the read-only flags, because their
    /// values depend on this object's type.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShopSettingsReadOnly), nameof(CanEditCurrent))]
    private object? _current;

    public const string TillReadOnlyNote = "Shop settings are changed on the main counter.";

    /// <summary>
    /// True while a save is running. It changes the button label and disables SaveCommand, so a
    /// second click cannot start an overlapping write.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _saving;

    /// <summary>
    /// Each setting key appears here once. Two sections that show the same key therefore edit one
    /// shared value, and Save writes that value once.
    /// </summary>
    private readonly List<SettingField> _fields = new();
    /// <summary>
    /// Sections already built, keyed by menu key. Reopening a section reuses the same instance, so
    /// unsaved edits survive switching sections.
    /// </summary>
    private readonly Dictionary<string, object> _sections = new(StringComparer.Ordinal);
    /// <summary>
    /// Snapshot of stored settings from the last load or successful save. Only fields created later
    /// take their starting value from it.
    /// </summary>
    private IReadOnlyDictionary<string, string> _loaded = new Dictionary<string, string>();

    public SettingsViewModel(
        AppServices app,
        SystemBackend backend,
        IFileDialogs files,
        IPrinterCatalog printers,
        SessionRefresher session,
        ISyncStatus? syncStatus = null,
        CloudSync? cloudSync = null,
        CounterSettings? counters = null,
        CloudRestoreFlow? cloudRestore = null,
        ICloudPlanStatus? cloudPlan = null,
        IUpdateStatusSource? updates = null,
        CloudMoveRequests? moves = null,
        IWhatsAppLink? whatsApp = null)
        : base(app, backend)
    {
        _whatsApp = whatsApp;
        MoveCard = new CloudMoveCard(this, moves);
        _files = files;
        _printers = printers;
        _session = session;
        _counters = counters;
        RestoreCard = new CloudRestoreCard(this, cloudRestore, cloudPlan);
        // The last callback reads RestoreCard when it is invoked and starts its Begin command. The
        // cloud-copy check is null when no restore flow was supplied.
        SyncCard = new CloudSyncCard(
            app,
            syncStatus ?? new PlaceholderSyncStatus(),
            cloudSync,
            cloudPlan,
            cloudRestore is null ? null : new Func<CancellationToken, Task<CloudCopyCheck>>(cloudRestore.CheckCloudCopyAsync),
            () => RestoreCard.BeginCommand.ExecuteAsync(null));
        // The admin check is a lambda, so it is evaluated against whoever is signed in at the
        // moment the card asks.
        UpdateCard = new UpdateCard(app, updates, () => app.Shell.User?.IsAdmin ?? false, null);
        // The Counters entry is spread in only when CounterSettings was supplied, and it goes just
        // before About. Without it the menu has eight entries.
        Sections =
        [
            new SettingsSectionItem("shop", "Shop", "Name, contact and logo", "store"),
            new SettingsSectionItem("billing", "Billing", "Invoice numbers, tax and footer", "receipt-text"),
            new SettingsSectionItem("printing", "Printing", "Receipt printer and automatic printing", "printer"),
            new SettingsSectionItem("stock", "Stock", "Low stock and expiry alerts", "boxes"),
            new SettingsSectionItem("display", "Display", "Screen size and scroll speed on this PC", "scaling"),
            new SettingsSectionItem("modules", "Modules", "Turn parts of the software on and off", "toggle-right"),
            new SettingsSectionItem("whatsapp", "WhatsApp", "Bills and reminders to customers on WhatsApp", "message-circle"),
            .. (counters is null
                ? Array.Empty<SettingsSectionItem>()
                : new[] { new SettingsSectionItem("counters", "Counters", "Tills, pairing, cash drawers, this PC's printer", "monitor") }),
            new SettingsSectionItem("about", "About", "Mobile app, updates and version", "info"),
        ];
    }

    public bool IsTill => Backend.IsTill;

    /// <summary>On a till, the sections that belong to the whole shop cannot be edited.</summary>
    public bool IsShopSettingsReadOnly =>
        IsTill && Current is ShopSection or BillingSection or PrintingSection or StockSection or ModulesSection;

    public bool CanEditCurrent => !IsShopSettingsReadOnly;

    public bool ShowSaveBar => !IsTill;

    public bool IsAdmin => App.Shell.User?.IsAdmin ?? false;

    public CloudSyncCard SyncCard { get; }
    public CloudMoveCard MoveCard { get; }
    public CloudRestoreCard RestoreCard { get; }
    public UpdateCard UpdateCard { get; }

    public override string Title => "Settings";
    public override string Subtitle => "Configure your application preferences";
    public override string Icon => "settings-2";
    protected override string RequiredAction => "manageSettings";

    public IReadOnlyList<SettingsSectionItem> Sections { get; }

    public string SaveLabel => Saving ? "Saving..." : "Save Settings";

    public IReadOnlyList<SettingField> FormFields => _fields;

    internal IFileDialogs Files => _files;

    internal IPrinterCatalog Printers => _printers;

    /// <summary>
    /// Builds a new UrduNamesService over the database on every call; nothing is cached.
    /// </summary>
    internal UrduCoverage UrduCoverage() => new UrduNamesService(Backend.Db).Coverage();

    /// <summary>
    /// The first load opens Shop. Later loads reopen the selected menu key, which reruns that
    /// section's per-open step.
    /// </summary>
    protected override async Task LoadPageAsync()
    {
        // This must finish before any section is built, because Field seeds values from _loaded.
        _loaded = await Off<IReadOnlyDictionary<string, string>>(() => Backend.Settings.GetAll());
        if (Current is null)
            await OpenAsync("shop");
        else
            await OpenAsync(Sections.First(s => s.IsSelected).Key);
    }

    /// <summary>One field per setting key, shared by every section that shows it.</summary>
    internal SettingField Field(string key, string defaultValue)
    {
        // A linear search by exact key. A second request for the same key returns the first field,
        // and the second default value is ignored.
        var existing = _fields.FirstOrDefault(f => f.Key == key);
        if (existing is not null)
            return existing;

        // If the key was never stored, the default applies. For example, a missing
        // invoice_next_seq starts as "1".
        var value = _loaded.TryGetValue(key, out var stored) ? stored : defaultValue;
        // Recorded only when the field is first created. Later reloads of _loaded do not change
        // it.
        if (key == "invoice_next_seq")
            _seqAtLoad = value;
        var field = new SettingField(key, value);
        _fields.Add(field);
        return field;
    }

    [RelayCommand]
    private Task Choose(SettingsSectionItem item) => OpenAsync(item.Key);

    public async Task OpenAsync(string key)
    {
        foreach (var section in Sections)
            section.IsSelected = section.Key == key;

        if (!_sections.TryGetValue(key, out var current))
        {
            // Any unrecognised key, and "counters" when no CounterSettings was supplied, falls
            // through to ShopSection. That section is then cached under the key that was asked
            // for.
            current = key switch
            {
                "billing" => new BillingSection(this),
                "printing" => new PrintingSection(this),
                "stock" => new StockSection(this),
                "display" => new DisplaySection(DisplaySettings.Shared),
                "modules" => new ModulesSection(this),
                "about" => new AboutSection(this),
                "whatsapp" => new WhatsAppSection(this, IsTill ? null : _whatsApp, () => IsAdmin, WhatsAppSection.ShopNameFrom(_loaded), IsTill),
                "counters" when _counters is not null => new CountersSection(this, _counters),
                _ => (object)new ShopSection(this),
            };
            _sections[key] = current;
        }

        // Closes the previous WhatsApp section only when moving to a different section. Reopening
        // the same instance skips the close.
        if (Current is WhatsAppSection open && !ReferenceEquals(open, current))
            open.Close();

        // Current is set before the load step is awaited, so the page switches to the section
        // while its data loads.
        Current = current;
        // These steps run on every open, not only the first. Shop, Billing, Stock and Display have
        // no per-open step.
        switch (current)
        {
            case WhatsAppSection whatsApp:
                await whatsApp.OpenAsync();
                break;
            case PrintingSection printing:
                await printing.DetectAsync();
                break;
            case ModulesSection modules:
                await modules.LoadCountsAsync();
                break;
            case AboutSection about:
                await about.LoadAsync();
                break;
            case CountersSection counters:
                await counters.LoadAsync();
                break;
        }
    }

    /// <summary>
    /// Reads the stored WhatsApp rules and writes them back with only Enabled changed. This
    /// bypasses the field list and the Save button.
    /// </summary>
    internal Task SetWhatsAppEnabledAsync(bool on) => Off(() =>
    {
        var rules = WhatsAppRules.Read(Backend.Db);
        WhatsAppRules.Write(Backend.Db, rules with { Enabled = on });
    });

    internal string? UserName => App.Shell.User?.Name;

    /// <summary>
    /// Closes an open WhatsApp section when the page is left, matching the close done when
    /// switching sections.
    /// </summary>
    public override void OnLeave()
    {
        (Current as WhatsAppSection)?.Close();
        base.OnLeave();
    }

    private bool CanSave() => !Saving && !IsTill;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // Checked again here because the command can still be executed directly; on a till,
        // nothing is written.
        if (IsTill)
        {
            App.Toasts.Info(TillReadOnlyNote, "Settings");
            return;
        }

        // Every field is sent, changed or not. The values are trimmed, so "  INV " is saved as
        // "INV".
        var updates = _fields.Select(f => (f.Key, Value: f.Text.Trim())).ToList();
        // The bounds are checked before Saving is set. On an error nothing is written and the
        // fields keep their text.
        var error = SettingsForm.BoundsError(updates.Select(u => new KeyValuePair<string, string>(u.Key, u.Value)));
        if (error is not null)
        {
            App.Toasts.Error(error, "Not saved");
            return;
        }

        Saving = true;
        try
        {
            // Read on the calling side, so the closure passed to Off carries the value rather than
            // reading ActorId later.
            var actor = ActorId;
            await Off(() =>
            {
                // ToSave builds the final list from the trimmed updates, the sequence stored now
                // and the sequence seen when its field was created. SetAll then writes the result
                // under the actor.
                var toSave = SettingsForm.ToSave(updates, Backend.Settings.Get("invoice_next_seq"), _seqAtLoad);
                Backend.Settings.SetAll(toSave, actor);
            });
        }
        catch (DomainException ex)
        {
            App.Toasts.Error(ex.Message, "Not saved");
            return;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        {
            AppLog.Error("Saving settings", ex);
            App.Toasts.Error("Settings could not be saved: " + ex.Message, "Not saved");
            return;
        }
        finally
        {
            // Runs on every path, including the early returns in the catch blocks, so the Save
            // button is enabled again.
            Saving = false;
        }

        // Reached only after a successful write. Existing fields keep their current text, and the
        // new snapshot seeds fields created afterwards.
        _loaded = await Off<IReadOnlyDictionary<string, string>>(() => Backend.Settings.GetAll());
        _session.AfterSettingsSaved();
        App.Toasts.Success("Settings saved successfully!", "Saved");
    }

    /// <summary>
    /// Exposes the same bounds list that BoundsError checks against, so other code can read the
    /// limits.
    /// </summary>
    public static readonly IReadOnlyList<(string, double, double, string)> NumericBounds = SettingsForm.NumericBounds;
}
