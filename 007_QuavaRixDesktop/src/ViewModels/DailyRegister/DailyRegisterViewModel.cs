/*
 * Shows a register of money entries for a date range, one tab at a time. OnLoadAsync sets the
 * range to Data.Today on the first load. It then passes LoadDataAsync a read step and an apply
 * step. The read step fetches the currency symbol and a RegisterDay from DailyRegisterService. The
 * apply step caches that day, relabels all four tabs with their entry counts and shows the current
 * tab. Switching tabs rebuilds the view from the cached day without another read, while ApplyRange
 * and GoToday change the range and reload. Print and Excel use the cached day and the tab current
 * when they are invoked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.DailyRegister;
using QuavaRix.Printing.Data;
using QuavaRix.Printing.Documents;
using System.Threading.Tasks;

namespace QuavaRix.Desktop.ViewModels.DailyRegister;

/// <summary>
/// Every entry that touched the money column. This is the one report whether the day is open or
/// closed, so it delegates to <see cref="DailyRegisterService"/> and never takes a book.
/// </summary>
[Page("dailyRegister")]
public sealed partial class DailyRegisterViewModel(AppServices app, BackOfficeData data, PrintServices printing) : BackOfficePage(app, data)
{
    /// <summary>
    /// Maps an entry's channel to an icon name. Matching is ordinal, so the case must match
    /// exactly, and BuildTab falls back to "circle-dot" for any channel not listed here.
    /// </summary>
    private static readonly Dictionary<string, string> ChannelGlyphs = new(StringComparer.Ordinal)
    {
        ["retail"] = "receipt", ["wholesale"] = "truck", ["recovery"] = "hand-coins",
        ["supplier"] = "building-2", ["purchase"] = "package-plus", ["expense"] = "wallet",
        ["loan"] = "banknote", ["return"] = "undo-2",
    };

    /// <summary>
    /// Tab index i selects TabOrder[i], so Tab 2 means PaidOut. TabLabels is built in this same
    /// order.
    /// </summary>
    private static readonly RegisterTab[] TabOrder = [RegisterTab.CreditSales, RegisterTab.Received, RegisterTab.PaidOut, RegisterTab.Settlements];

    /// <summary>
    /// Changing From or To only refreshes Subtitle and IsToday; entries change only when LoadAsync
    /// runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtitle), nameof(IsToday))] private DateOnly _from;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtitle), nameof(IsToday))] private DateOnly _to;

    /// <summary>
    /// PickFrom and PickTo hold the picker values and stay apart from From and To until ApplyRange
    /// copies them, so editing a picker does not reload anything.
    /// </summary>
    [ObservableProperty] private DateTime? _pickFrom;

    [ObservableProperty] private DateTime? _pickTo;

    [ObservableProperty] private int _tab;

    /// <summary>
    /// Placeholder counts, shown until the first load replaces them with real ones.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _tabLabels = ["Credit Sales (0)", "Received (0)", "Paid Out (0)", "Settlements (0)"];

    [ObservableProperty] private IReadOnlyList<RegisterLine> _lines = [];

    [ObservableProperty] private IReadOnlyList<RegisterTile> _summary = [];

    [ObservableProperty] private string _emptyLine = string.Empty;

    [ObservableProperty] private string _emptyHint = string.Empty;

    /// <summary>
    /// Symbol from the last completed load, reused by Present when tabs switch without a reload.
    /// </summary>
    private string _symbol = "Rs.";

    [ObservableProperty] private string _moneyTone = "warning";

    /// <summary>
    /// Null until the first load completes, and until then Present, Print and Excel do nothing.
    /// </summary>
    private RegisterDay? _day;

    /// <summary>
    /// Set on the first load, so later reloads, such as after a shop change, keep the chosen range
    /// instead of resetting it to today.
    /// </summary>
    private bool _rangeChosen;

    public override bool ReloadsOnShopChange => true;

    public override string Title => "Daily Register";

    public override string Subtitle => _rangeChosen && !IsToday
        ? $"{Fmt.Date(From)} — {Fmt.Date(To)}" : "Everything that happened today, entry by entry";

    public override string Icon => "book-marked";

    /// <summary>
    /// The reference day is the open day's date when Data.IsOpen is true, otherwise the machine
    /// clock's date.
    /// </summary>
    public bool IsToday => DailyRegisterRules.IsToday(From, To, Data.IsOpen ? Data.Today : DateOnly.FromDateTime(DateTime.Now));

    /// <summary>
    /// Checking IsLoaded keeps the empty state hidden while the first load is still running.
    /// </summary>
    public bool IsEmpty => IsLoaded && Lines.Count == 0;

    // WPF's DatePicker takes DateTime and pins its calendar to [Min, Max] of that type, so the
    // bounds are handed over as DateTimes even though the range itself stays a DateOnly.
    public DateTime FirstPickable => DailyRegisterRules.FirstPickableDay.ToDateTime(default);

    public DateTime LastPickable => DailyRegisterRules.LastPickableDay(Data.IsOpen ? Data.Today : DateOnly.FromDateTime(DateTime.Now)).ToDateTime(default);

    public bool IsTab0 => Tab == 0;
    public bool IsTab1 => Tab == 1;
    public bool IsTab2 => Tab == 2;
    public bool IsTab3 => Tab == 3;

    /// <summary>
    /// The clamp keeps the lookup inside TabOrder, so a Tab of 7 reads as Settlements.
    /// </summary>
    public RegisterTab CurrentTab => TabOrder[Math.Clamp(Tab, 0, 3)];

    protected override Task OnLoadAsync()
    {
        if (!_rangeChosen) { From = Data.Today; To = Data.Today; _rangeChosen = true; }
        // ??= keeps any date the user already picked and fills only empty pickers.
        PickFrom ??= From.ToDateTime(default);
        PickTo ??= To.ToDateTime(default);
        OnPropertyChanged(nameof(Subtitle));

        // Copied into locals so the read step uses the user, range and tab as they were at this
        // call, even if they change before it runs.
        var (account, permissions) = DomainUser;
        var (from, to) = (From, To);
        var tab = CurrentTab;
        return LoadDataAsync(() =>
        {
            var symbol = Data.Settings().CurrencySymbol;
            var day = new DailyRegisterService(Data.Db).Load(account, permissions, from, to);
            // Only the requested tab is built here; other tabs are built on demand by Present.
            return (symbol, day, BuildTab(day, tab, symbol));
        }, read =>
        {
            _symbol = read.symbol;
            _day = read.day;
            TabLabels = TabOrder.Select(t => DailyRegisterRules.TabLabel(t, read.day.Entries(t).Count)).ToList();
            // Only the tab that was asked for last may reach the screen -- switch tabs while the
            // old one is still loading and its slice must not paint over the new heading.
            if (CurrentTab == tab) Show(read.Item3);
            else Present();
            OnPropertyChanged(nameof(Subtitle));
        }, MainSlot);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task ApplyRange()
    {
        // If either picker is empty, nothing changes and no load starts.
        if (PickFrom is not { } from || PickTo is not { } to) return Task.CompletedTask;
        From = DateOnly.FromDateTime(from);
        To = DateOnly.FromDateTime(to);
        return LoadAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task GoToday()
    {
        From = Data.Today;
        To = Data.Today;
        // Keeps the pickers in step with the new range so a later ApplyRange does not restore the
        // old dates.
        PickFrom = From.ToDateTime(default);
        PickTo = To.ToDateTime(default);
        return LoadAsync();
    }

    [RelayCommand]
    private void SelectTab(string? index) => Tab = int.TryParse(index, out var i) ? Math.Clamp(i, 0, 3) : 0;

    /// <summary>
    /// IsTab0 to IsTab3 and CurrentTab are computed from Tab, so they are raised here by hand.
    /// Present then rebuilds from the cached day.
    /// </summary>
    partial void OnTabChanged(int value)
    {
        OnPropertyChanged(nameof(IsTab0));
        OnPropertyChanged(nameof(IsTab1));
        OnPropertyChanged(nameof(IsTab2));
        OnPropertyChanged(nameof(IsTab3));
        OnPropertyChanged(nameof(CurrentTab));
        Present();
    }

    [RelayCommand]
    public async Task Print()
    {
        // Returns early when Guard returns false or no day has been loaded yet.
        if (!PrintActions.Guard(App, "Print") || _day is not { } day) return;
        // Captured before the await, so switching tabs during printing does not change what is
        // printed.
        var tab = CurrentTab;
        await PrintActions.PrintAsync(App, printing, reader =>
        {
            var shop = reader.Shop();
            return ReportPdfs.DailyRegister(tab, day, shop, DocumentLogo.Load(shop.LogoPath), reader.Now);
        }, "Print");
    }

    [RelayCommand]
    public async Task Excel()
    {
        if (!PrintActions.Guard(App, "Excel") || _day is not { } day) return;
        var tab = CurrentTab;
        await PrintActions.ExportAsync(App, printing, x =>
            Interop.Export.ExcelExports.DailyRegister(DailyRegisterRules.Title(tab), day.From.ToDateTime(default), day.To.ToDateTime(default),
                day.Entries(tab), day.Cheques, x.Settings, x.Now), "Excel");
    }

    private void Present()
    {
        if (_day is { } day) Show(BuildTab(day, CurrentTab, _symbol));
    }

    private void Show(TabView view)
    {
        Lines = view.Lines;
        MoneyTone = view.MoneyTone;
        Summary = view.Summary;
        (EmptyLine, EmptyHint) = DailyRegisterRules.EmptyState(view.Tab);
        // IsEmpty is computed rather than stored, so the view is told about it after Lines
        // changes.
        OnPropertyChanged(nameof(IsEmpty));
    }

    private static TabView BuildTab(RegisterDay day, RegisterTab tab, string symbol)
    {
        var entries = day.Entries(tab);
        var tone = tab switch { RegisterTab.CreditSales => "warning", RegisterTab.Received => "success", RegisterTab.PaidOut => "danger", _ => "info" };
        var lines = entries.Select(e =>
        {
            // The time is empty when At is missing and is dropped in the join. Kind "Sale" with
            // Who "cashier" and no At gives "· Sale · by cashier".
            var parts = new List<string> { e.At is { } at ? Fmt.Time(at) : string.Empty, $"· {e.Kind}" };
            if (!string.IsNullOrEmpty(e.PartyPlace)) parts.Add($"· {e.PartyPlace}");
            if (!string.IsNullOrEmpty(e.PartyPhone)) parts.Add($"· {e.PartyPhone}");
            if (!string.IsNullOrEmpty(e.Who)) parts.Add($"· by {e.Who}");

            // A cheque wins over an advance, an advance over cash, and anything else gets "info".
            var chip = e.IsCheque ? "harvest" : e.IsFromAdvance ? "warning" : e.IsCash ? "brand" : "info";
            // BillTotal is read only when ShowsBillTotal accepts the entry.
            string? billTotal = DailyRegisterRules.ShowsBillTotal(e) ? $"of {symbol} {Fmt.Number(e.BillTotal!.Value)}" : null;
            var balance = DailyRegisterRules.ShownBalance(e) is { } b ? $"bal {symbol} {Fmt.Number(b)}" : null;
            return new RegisterLine(
                ChannelGlyphs.GetValueOrDefault(e.Channel, "circle-dot"), e.Party ?? "—",
                string.IsNullOrEmpty(e.Ref) ? null : e.Ref,
                string.Join(' ', parts.Where(p => p.Length > 0)),
                string.IsNullOrEmpty(e.Items) ? null : e.Items, string.IsNullOrEmpty(e.Note) ? null : e.Note,
                $"{symbol} {Fmt.Number(e.Amount)}", DailyRegisterRules.ChipLabel(e, day.ChequeFor(e)), chip, billTotal, balance);
        }).ToList();

        // Tones are indexed by tile position, so Summary must return at most four tiles for each
        // tab or tones[i] runs past the array.
        string[] tones = tab switch
        {
            RegisterTab.CreditSales => ["warning", "neutral", "neutral", "neutral"],
            RegisterTab.Settlements => ["info", "success", "success", "neutral"],
            _ => ["neutral", "brand", "info", "harvest"],
        };
        // A tile shows a money amount when it has one, otherwise its count, with a missing count
        // shown as 0 and formatted culture-invariantly.
        var tiles = DailyRegisterRules.Summary(tab, entries)
            .Select((s, i) => new RegisterTile(s.Label, s.Amount is { } a ? $"{symbol} {Fmt.Number(a)}" : s.Count.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture), tones[i]))
            .ToList();

        return new TabView(tab, lines, tone, tiles);
    }

    /// <param name="Tab">
    /// Which tab these lines were built for; <see cref="Show"/> reads the empty state off it.
    /// </param>
    private sealed record TabView(RegisterTab Tab, IReadOnlyList<RegisterLine> Lines, string MoneyTone, IReadOnlyList<RegisterTile> Summary);
}
