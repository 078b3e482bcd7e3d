using System.Windows.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>One row on the top-selling card: a rank, a name and its units.</summary>
public sealed record TopSellerLine(int Rank, string Name, string Units, double Progress, string Tone);

/// <summary>
/// The Dashboard. It asks <see cref="DashboardQueries"/>, then derives every figure the
/// window shows through <see cref="DashboardView"/>, which is platform-free.
///
/// <para><b>Privacy.</b> The workstation's eye toggle lives behind <see cref="DashboardCurtain"/>
/// rather than in this class. Whether figures are masked is decided once per load by
/// <see cref="DashboardPrivacy.MaskFigures"/> and handed to <see cref="DashboardView"/>, so the cards,
/// the chart and the top-selling amounts are masked by the same call.</para>
/// </summary>
[Page("dashboard")]
public sealed partial class DashboardViewModel(AppServices app, BackOfficeData data, DashboardCurtain curtain) : BackOfficePage(app, data)
{
    private readonly DashboardCurtain _curtain = curtain;

    /// <summary>
    /// Figures belong to one shop, so switching shops reloads the page.
    /// </summary>
    public override bool ReloadsOnShopChange => true;

    /// <summary>
    /// How many columns <b>row one</b> wraps to: one per card up to four cards, three beyond that.
    /// </summary>
    public int Row1Columns => Row1.Count <= 4 ? Math.Max(1, Row1.Count) : 3;

    [ObservableProperty]
    public partial string SubtitleText { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Row1Columns))]
    public partial IReadOnlyList<KpiCard> Row1 { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<KpiCard> Row2 { get; set; } = [];

    [ObservableProperty]
    public partial MonthlyChart? Chart { get; set; }

    /// <summary>
    /// The value each bar carries on hover, one entry per day, in the same order the bars are drawn.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> ChartTooltips { get; set; } = [];

    /// <summary>The highlighted day of the chart, or -1 when there is no chart.</summary>
    public int ChartHighlight => Chart?.HighlightIndex ?? -1;

    [ObservableProperty]
    public partial IReadOnlyList<TopSellerLine> TopSelling { get; set; } = [];

    public bool HasTopSelling => TopSelling.Count > 0;

    /// <summary>
    /// The view's own words for an empty top-selling list. A sale window with nothing in it is the
    /// page's answer, not a load that failed.
    /// </summary>
    [ObservableProperty]
    public partial string TopSellingEmpty { get; set; } = string.Empty;

    [ObservableProperty]
    public partial AlertCard? LowStock { get; set; }

    [ObservableProperty]
    public partial AlertCard? Expiry { get; set; }

    /// <summary>
    /// The alert rows as <see cref="AlertLine"/>, each with its tone already chosen from the row's
    /// <b>Danger</b> flag.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<AlertLine> LowStockLines { get; set; } = [];

    /// <inheritdoc cref="LowStockLines"/>
    [ObservableProperty]
    public partial IReadOnlyList<AlertLine> ExpiryLines { get; set; } = [];

    [ObservableProperty]
    public partial bool Masked { get; set; }

    private static readonly string[] RankTones =
        ["harvest", "brand", "info", "info", "success", "warning"];

    /// <summary>
    /// This constructor supplies no database or settings source and a curtain built from nulls.
    /// </summary>
    public DashboardViewModel(AppServices app) : this(app, new BackOfficeData(() => null), new DashboardCurtain(null, null)) { }

    public override string Title => "Dashboard";
    public override string? Subtitle => SubtitleText.Length == 0 ? null : SubtitleText;
    public override string Icon => "layout-dashboard";

    // The eye is offered by the one thing that can make a figure missing, which is not a role.
    public bool ShowsEye => Can("viewFinancials");
    public bool FiguresHidden => _curtain.FiguresHidden;
    public string EyeTooltip => DashboardPrivacy.EyeTooltip(FiguresHidden);
    public string EyeGlyph => FiguresHidden ? "eye-off" : "eye";
    public string LoadingLabel => "Loading dashboard";

    partial void OnSubtitleTextChanged(string value) => OnPropertyChanged(nameof(Subtitle));

    partial void OnChartChanged(MonthlyChart? value) => OnPropertyChanged(nameof(ChartHighlight));

    partial void OnTopSellingChanged(IReadOnlyList<TopSellerLine> value) => OnPropertyChanged(nameof(HasTopSelling));

    protected override Task OnLoadAsync()
    {
        (var account, var permissions) = DomainUser;
        // Read the eye state once, before the off-thread read starts. A toggle during the load
        // then cannot mix masked and unmasked figures in one view.
        var hidden = _curtain.FiguresHidden;

        return LoadDataAsync(
            read: () =>
            {
                var queries = new DashboardQueries(Data.Db);
                var today = queries.TodayPromises();
                var raw = queries.Load();
                var bookings = queries.Bookings();
                var settings = Data.Settings();

                // The same decision masks the view and is returned with it.
                var masked = DashboardPrivacy.MaskFigures(permissions, account, hidden);
                // The permission check runs per action, so each tile and figure is gated for this
                // account. Masking is applied here, before the view reaches this class.
                var view = DashboardView.For(raw, Data.Now, masked, a => permissions.Can(account, a), bookings, today, settings.CurrencySymbol);
                // The mask decision travels with the view, so Show applies exactly the decision
                // the view was built with.
                return (view, masked);
            },
            apply: r => Show(r.view, r.masked),
            MainSlot);
    }

    private void Show(DashboardView view, bool mask)
    {
        // Set this before building the cards, because Card reads Masked to decide each money
        // tile's masking.
        Masked = mask;
        SubtitleText = view.Subtitle;

        // Row1 has NotifyPropertyChangedFor, so assigning it also refreshes Row1Columns. For
        // example, 5 cards give 3 columns and 0 cards give 1.
        Row1 = [.. view.Row1.Select(Card)];
        Row2 = [.. view.Row2.Select(Card)];

        Chart = view.Chart;
        // When masked, each tooltip keeps its day label and shows a masked amount. Tooltips stay
        // one per bar, in bar order.
        ChartTooltips = mask
            ? [.. view.Chart.Labels.Select(l => l + "\n" + Fmt.MoneyOr(0m, true, "Rs."))]
            : view.Chart.Tooltips;

        // Progress is clamped to 0..1 for the bar width. ColorIndex must fall within 0..5 to index
        // RankTones.
        TopSelling = [.. view.TopSelling.Select(t => new TopSellerLine(t.Rank, t.Name, t.Units, Math.Clamp(t.Progress, 0, 1), RankTones[t.ColorIndex]))];
        TopSellingEmpty = view.TopSellingEmpty;

        LowStock = view.LowStock;
        Expiry = view.Expiry;
        // A row's Danger flag picks "danger", otherwise "warning".
        LowStockLines = [.. view.LowStock.Rows.Select(r => new AlertLine(r.Name, r.Pill, r.Danger ? "danger" : "warning"))];
        ExpiryLines = [.. view.Expiry.Rows.Select(r => new AlertLine(r.Name, r.Pill, r.Danger ? "danger" : "warning"))];

        // Whether the eye shows depends on the current permissions, which may differ after a
        // reload.
        OnPropertyChanged(nameof(ShowsEye));
    }

    [RelayCommand]
    private async Task ToggleEye()
    {
        // Masking is decided once per load, so flipping the curtain alone changes only the eye.
        // The reload below re-derives every figure.
        _curtain.Toggle();
        OnPropertyChanged(nameof(FiguresHidden));
        OnPropertyChanged(nameof(EyeTooltip));
        OnPropertyChanged(nameof(EyeGlyph));
        await LoadAsync();
    }

    private KpiCard Card(KpiTile tile)
    {
        // Icons are matched on exact tile titles. Any other title falls back to the column-chart
        // icon.
        var tone = tile.Title switch
        {
            "Today's Sales" => "trending-up",
            "Cash Sales" => "banknote",
            "Credit Sales" => "credit-card",
            "Pending Recovery" => "wallet",
            "Un-lifted Bookings" => "package-open",
            "Today's Recovery" => "calendar-clock",
            "Stock Value" => "boxes",
            "Supplier Payable" => "truck",
            "Low Stock" => "package-x",
            "Expiry Alerts" => "calendar-clock",
            _ => "chart-column",
        };

        ICommand? cmd = null;
        string? tip = null;
        if (tile.Tappable)
        {
            var route = tile.Route;
            // Only routes the navigator knows get a command. Otherwise the card stays inert and
            // has no tooltip.
            if (route is not null && App.Navigator.Has(route))
            {
                cmd = new AsyncRelayCommand(() => App.Navigator.GoAsync(route));
                // If the menu has no entry for the route, the route itself is shown.
                tip = "Open " + (ShellMenu.Find(route)?.Label ?? route);
            }
        }

        // Only money tiles are masked. Counts such as Low Stock always show.
        return new KpiCard(tile.Title, tile.Value, tile.Subtitle, KpiCard.ToneOf(tile.Tone), tone, tile.IsMoney && Masked, cmd, tip);
    }
}
