using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using QuavaRix.Desktop.Startup;
using QuavaRix.Launcher;
using QuavaRix.Legacy;
using QuavaRix.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// The two shops this PC holds, and nothing else (decision .ADR-121):
/// the old edition's data still on the PC and the new edition's data on
/// the PC. Built from files, never from a database, so it answers before
/// any connection is opened.
/// </summary>
public sealed record ShopOnThisPc(
    InstallEdition Edition,
    string Product,
    string ShopName,
    string Detail,
    bool IsTill)
{
    /// <summary>Whatever is on this PC, in the order of the known editions.</summary>
    public static IReadOnlyList<ShopOnThisPc> Read(string roamingAppData)
    {
        var shops = new List<ShopOnThisPc>();

        // Editions are tried in the order of InstallEdition.All and only those with a shop found
        // are kept, so the list may be empty, hold one shop, or hold several.
        foreach (var edition in InstallEdition.All.Where(e => e.ShopFound(roamingAppData)))
        {
            shops.Add(Describe(edition, roamingAppData));
        }

        return shops;
    }

    /// A till on a shared data folder has no database of its own; what
    /// matters then is who it belongs to.
    private static ShopOnThisPc Describe(InstallEdition edition, string roamingAppData)
    {
        var legacy = edition.LegacyDataFolder(roamingAppData);
        var preferencesFile = Path.Combine(legacy, "shared_preferences.json");
        // With no preferences file, preferences stays null: the name falls back to the product
        // name and the till check below never matches.
        var preferences = File.Exists(preferencesFile) ? LegacyPreferences.Load(preferencesFile) : null;
        var name = preferences?.GetString("srv_shop_name");
        var product = edition.IsMultiCounter ? "QuavaRix Multi-Counter" : "QuavaRix";
        // A blank or whitespace name becomes "QuavaRix shop" or "QuavaRix Multi-Counter shop"; a
        // real name is trimmed.
        var shopName = string.IsNullOrWhiteSpace(name) ? product + " shop" : name.Trim();

        // Only a multi-counter edition marked "secondary" counts as a till; any other role, or
        // none, is described by its own database file.
        if (edition.IsMultiCounter && preferences?.GetString("counter_role") == "secondary")
        {
            var main = preferences.GetString("main_counter_host");
            var where = string.IsNullOrWhiteSpace(main) ? "its main counter" : "the main counter at " + main.Trim();
            return new ShopOnThisPc(edition, product, shopName, "This PC is a till: the shop's data is on " + where + ".", IsTill: true);
        }

        // The database file is only looked at, never opened, so describing a shop needs no
        // connection.
        var database = new FileInfo(Path.Combine(legacy, edition.LegacyDatabaseFileName));
        var detail = database.Exists
            ? $"Its data is on this PC: last used {database.LastWriteTime.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)}, {Size(database.Length)}."
            : "Set up on this PC, with no shop data yet.";

        return new ShopOnThisPc(edition, product, shopName, detail, IsTill: false);
    }

    /// <summary>
    /// Below 1 MiB the size is whole KB, rounded down but never under 1, so a 300-byte file shows
    /// "1 KB"; from 1 MiB up it is one decimal of MB, so 1,572,864 bytes shows "1.5 MB".
    /// </summary>
    private static string Size(long bytes)
        => bytes < 1_048_576L
            ? Math.Max(1L, bytes / 1024L).ToString(System.Globalization.CultureInfo.InvariantCulture) + " KB"
            : (bytes / 1_048_576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
}

/// <summary>One shop on this PC as a selectable row.</summary>
public sealed partial class ShopChoiceItem : ObservableObject
{
    public ShopChoiceItem(ShopOnThisPc shop) => Shop = shop;

    public ShopOnThisPc Shop { get; }

    public string Title => Shop.ShopName;

    public string Product => Shop.Product;

    public string Detail => Shop.Detail;

    /// <summary>A till shows a monitor, a multi-counter shop a network, a single shop a store.</summary>
    public string Glyph => Shop.IsTill ? "monitor" : Shop.Edition.IsMultiCounter ? "network" : "store";

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// Which shop this PC runs (decision .ADR-121). On first start after the
/// two editions became one program, and again whenever the owner asks to
/// switch, QuavaRix shows this and touches nothing until there is an
/// answer: a shop's database opens through the program's one runtime,
/// and on the wrong runtime its edits are read nowhere (forensic F-01/F-02).
/// </summary>
public sealed partial class ShopChoiceViewModel : ObservableObject
{
    private readonly Func<InstallEdition, bool> _legacyRunning;
    private readonly Func<InstallEdition, bool> _record;

    public ShopChoiceViewModel(
        IReadOnlyList<ShopOnThisPc> shops,
        InstallEdition? current,
        Func<InstallEdition, bool> legacyRunning,
        Func<InstallEdition, bool> record)
    {
        _legacyRunning = legacyRunning;
        _record = record;
        Current = current;

        foreach (var shop in shops)
        {
            Shops.Add(new ShopChoiceItem(shop));
        }

        // When an edition is already recorded its row starts selected, so Continue is available at
        // once; an edition with no matching row leaves nothing selected.
        if (current is not null)
        {
            var held = Shops.FirstOrDefault(s => s.Shop.Edition == current);
            if (held is not null)
            {
                Choose(held);
            }
        }
    }

    /// Raised with the chosen edition once the choice is made; not raised
    /// while the old program is open (see Message). The composition root
    /// opens the client then.
    public event EventHandler<InstallEdition>? Completed;

    /// The edition this PC runs now, from the recorded answer or the old pointer.
    public InstallEdition? Current { get; }

    public bool IsFirstStart => Current is null;

    public ObservableCollection<ShopChoiceItem> Shops { get; } = [];

    public string Subtitle => IsFirstStart
        ? "QuavaRix found two shops on this PC. Choose the one this PC works for. Nothing is opened or changed until you choose."
        : "This PC has two shops. It runs the one chosen below; choose the other to switch.";

    public bool HasChoice => Selected is not null;

    /// True when the chosen shop is not the one this PC runs now.
    public bool Switching => Current is not null && Selected is not null && Selected.Shop.Edition != Current;

    public string ContinueText => Selected is null ? "Choose this PC's shop" : $"Open {Selected.Shop.ShopName} on this PC";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    [NotifyPropertyChangedFor(nameof(HasChoice), nameof(ContinueText), nameof(Switching))]
    private ShopChoiceItem? _selected;

    [ObservableProperty]
    private string? _message;

    [RelayCommand]
    private void Choose(ShopChoiceItem item)
    {
        foreach (var row in Shops)
        {
            // Exactly one row is ticked at a time: the chosen one, and every other row is cleared.
            row.IsSelected = row == item;
        }

        Selected = item;
        // A new choice clears the old-program warning, since it may not apply to the newly chosen
        // shop.
        Message = null;
    }

    [RelayCommand(CanExecute = nameof(HasChoice))]
    private void Continue()
    {
        if (Selected is not { } chosen)
        {
            return;
        }

        var edition = chosen.Shop.Edition;

        // Legacy must be closed before its database is shared, or its own
        // in-memory table would overwrite the rows the new edition saved
        // (forensic F-03 check 3).
        if (_legacyRunning(edition))
        {
            Message = $"The old {chosen.Shop.Product} program is open on this PC. Close it first, then press the button again: QuavaRix never opens a shop's data while the old program has it open.";
            return;
        }

        // A failed record is logged but does not stop the choice: this start still goes ahead with
        // the chosen edition.
        if (!_record(edition))
        {
            AppLog.Warn($"This PC's shop ({edition}) could not be recorded; QuavaRix will ask again at the next start.");
        }

        AppLog.Info($"This PC runs the {chosen.Shop.Product} shop ({edition}){(Current is not null && Current != edition ? $", switched from {Current}" : string.Empty)}.");

        // Completed is raised only after the old-program check has passed, whether or not
        // recording succeeded.
        Completed?.Invoke(this, edition);
    }
}
