/*
 * Runs the reports page. On load it picks a range, defaulting to the initial period for the
 * current time, and syncs the date pickers and preset chips to it. It then runs the report query
 * inside the branch filter's scope through LoadDataAsync, and Show turns the result into the P&L,
 * sales, top-product, expense and recovery views and their tiles. Preset chips, applied picker
 * dates and branch picks each replace the range or filter and call LoadAsync again. SalesPdf
 * prints separately, querying with its own snapshot of the range.
 */
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Reports;
using QuavaRix.Printing.Documents;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using QuavaRix.Desktop.ViewModels.Branches;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Branches;
namespace QuavaRix.Desktop.ViewModels.Reports;

[Page(new[] { "reports" })]
public sealed partial class ReportsViewModel : BackOfficePage
{
    // Used only by SalesPdf to print.
    private readonly PrintServices _printing;

    // Stays null until the first load assigns it; each later change also refreshes RangeLabel.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RangeLabel))]
    private ReportRange? _range;

    // Tab index behind the five Is* flags; SelectTab keeps it within the Tabs list.
    [ObservableProperty] private int _tab;
    [ObservableProperty] private int _recoveryTab;
    // Picker dates are seeded from the range only while null, and Preset overwrites both.
    [ObservableProperty] private DateTime? _pickFrom;
    [ObservableProperty] private DateTime? _pickTo;

    [ObservableProperty] private PlStatementView? _profitLoss;
    [ObservableProperty] private MonthlyChart? _salesChart;
    [ObservableProperty] private ExpenseReportView? _expenses;
    [ObservableProperty] private RecoveryReportView? _recovery;

    // The tile and product lists start empty rather than null, so bindings have something to read
    // before the first Show.
    [ObservableProperty] private IReadOnlyList<ReportTile> _salesTiles = Array.Empty<ReportTile>();
    [ObservableProperty] private IReadOnlyList<TopProductLine> _topProducts = Array.Empty<TopProductLine>();
    [ObservableProperty] private IReadOnlyList<ReportTile> _expenseTiles = Array.Empty<ReportTile>();
    [ObservableProperty] private IReadOnlyList<ReportTile> _recoveryTiles = Array.Empty<ReportTile>();

    public ReportsViewModel(AppServices app, BackOfficeData data, PrintServices printing,
        BranchSession? branches = null) : base(app, data)
    {
        _printing = printing;
        // Without a session a fresh BranchSession is used; the all-branches right is checked
        // through a callback each time the filter asks.
        Branches = new BranchFilter(branches ?? new BranchSession(), () => Can(BranchRights.Code(BranchAction.AllBranches)));
        // A branch pick reloads the reports; the returned task is not awaited.
        Branches.Picked += (_, _) => LoadAsync();
        Chips = ReportPeriods.Chips.Select(c => new ChoiceChip(c.Id, c.Label)).ToList();
    }

    public BranchFilter Branches { get; }

    public override string Title => "Reports & Analytics";
    public override string Subtitle => "Business performance insights";
    public override string Icon => "chart-no-axes-combined";

    /// <summary>P&L · Sales · Top Products · Expenses · Recovery</summary>
    public IReadOnlyList<string> Tabs => ReportPeriods.Tabs;

    public IReadOnlyList<ChoiceChip> Chips { get; }

    // <summary>the selected range, as the header reads it</summary>
    public string RangeLabel => Range is { } r ? ReportPeriods.RangeLabel(r.From, r.To) : string.Empty;

    /// <summary>the earliest day a range may start at</summary>
    public DateTime FirstPickable => ReportPeriods.FirstPickableDay;

    /// <summary>the latest day - nothing has been earned later than the clock allows</summary>
    public DateTime LastPickable => Data.IsOpen ? Data.Now.Date : DateTime.Today;

    /// <summary>Whether the top products list has anything to show</summary>
    public bool HasTopProducts => TopProducts.Count > 0;
    public string TopProductsEmpty => "No sales data available";

    public bool IsProfitLoss => Tab == 0;
    public bool IsSales      => Tab == 1;
    public bool IsTop        => Tab == 2;
    public bool IsExpenses   => Tab == 3;
    public bool IsRecovery   => Tab == 4;

    public bool IsRecovered => RecoveryTab == 0;
    public bool IsPending   => RecoveryTab == 1;

    // The Is* flags are computed, so each needs its own change notification when Tab moves.
    partial void OnTabChanged(int value)
    {
        OnPropertyChanged(nameof(IsProfitLoss));
        OnPropertyChanged(nameof(IsSales));
        OnPropertyChanged(nameof(IsTop));
        OnPropertyChanged(nameof(IsExpenses));
        OnPropertyChanged(nameof(IsRecovery));
    }

    partial void OnRecoveryTabChanged(int value)
    {
        OnPropertyChanged(nameof(IsRecovered));
        OnPropertyChanged(nameof(IsPending));
    }

    // HasTopProducts is derived from the list, so it is raised whenever the list is replaced.
    partial void OnTopProductsChanged(IReadOnlyList<TopProductLine> value) =>
        OnPropertyChanged(nameof(HasTopProducts));

    protected override Task OnLoadAsync()
    {
        var now = Data.Now;
        // ??= keeps a range already chosen across reloads, so only a page opened without a range
        // uses Initial(now).
        var range = Range ??= ReportPeriods.Initial(now);
        PickFrom ??= range.From.Date;
        PickTo   ??= range.To.Date;
        // Exactly the chip whose key equals range.Preset is marked selected; all others are
        // cleared.
        foreach (var chip in Chips) { chip.IsSelected = chip.Key == range.Preset; }

        var (account, permissions) = DomainUser;
        // Copied into a local that the query lambda captures.
        var brancheChoice = Branches;
        brancheChoice.Refresh();

        return LoadDataAsync(
            () =>
            {
                // The query runs inside the scope returned by Enter, which is disposed as soon as
                // Load returns.
                using (brancheChoice.Enter())
                {
                    return new ReportQueries(Data.Db).Load(account, permissions, range);
                }
            },
            r => Show(r, range, now),
            MainSlot);
    }

    // Builds each report view from one query result, using the range and time captured when the
    // load began.
    private void Show(ReportsData r, ReportRange range, DateTime now)
    {
        ProfitLoss = PlStatementView.For(r.ProfitLoss, r.Coverage, range.From, range.To);

        // <summary>the year is the one owning the range's last day</summary>
        var sales = SalesReportView.For(r.PeriodStats, r.Monthly, range.To.Year);
        // Glyphs are matched by card position, so the sales view must yield no more than four
        // cards or the indexing throws.
        string[] salesGlyphs = ["trending-up", "wallet", "credit-card", "receipt"];
        SalesTiles = sales.Cards.Select((c, i) => new ReportTile(c.Title, c.Value, KpiCard.ToneOf(c.Tone), salesGlyphs[i])).ToList();
        SalesChart = sales.Chart;

        TopProducts = TopSellerRow.ForReports(r.TopProducts).Select(t => new TopProductLine(
            t.Rank, t.Name, t.AmountText, t.Units, Math.Clamp(t.Progress, 0d, 1d), RankTones[t.ColorIndex])).ToList();

        Expenses = ExpenseReportView.For(r.ExpensesByCategory);
        string[] expenseGlyphs = ["receipt-text", "layout-grid"];
        ExpenseTiles = Expenses.Cards.Select((c, i) => new ReportTile(c.Title, c.Value, KpiCard.ToneOf(c.Tone), expenseGlyphs[i])).ToList();

        Recovery = RecoveryReportView.For(r.PendingCustomers, r.Recovered, range.From, range.To, r.ShopsPending);
        string[] recoveryGlyphs = ["hand-coins", "wallet", "users", "store"];
        RecoveryTiles = Recovery.Cards.Select((c, i) => new ReportTile(c.Title, c.Value, KpiCard.ToneOf(c.Tone), recoveryGlyphs[i])).ToList();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Preset(ChoiceChip? chip)
    {
        // A null chip, or a key for which Preset returns nothing, leaves the range unchanged and
        // skips reloading.
        if (chip is null || ReportPeriods.Preset(chip.Key, Data.Now) is not { } preset) { return Task.CompletedTask; }

        Range = preset;
        PickFrom = preset.From.Date;
        PickTo = preset.To.Date;
        return LoadAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task ApplyRange()
    {
        if (PickFrom is not { } from || PickTo is not { } to) { return Task.CompletedTask; }

        // Reversed picks are swapped: from the 10th to the 3rd becomes the 3rd to the 10th.
        if (to < from) { (from, to) = (to, from); }
        Range = ReportPeriods.Picked(from, to);
        return LoadAsync();
    }

    [RelayCommand]
    private void SelectTab(string? index) =>
        Tab = int.TryParse(index, out var tab) ? Math.Clamp(tab, 0, Tabs.Count - 1) : 0;

    [RelayCommand]
    private void SelectRecoveryTab(string? index) => RecoveryTab = index == "1" ? 1 : 0;

    [RelayCommand]
    public async Task SalesPdf()
    {
        if (!PrintActions.Guard(App, "Sales PDF")) { return; }

        var chosen = Range; // snapshot the range picked; not the header's, not the request's
        var (account, permissions) = DomainUser;
        await PrintActions.PrintAsync(App, _printing, d =>
        {
            // If nothing has been loaded yet, the initial period for the print data's clock is
            // used.
            var range = chosen
                ?? ReportPeriods.Initial(d.Now);
            var sales = new ReportQueries(Data.Db).SalesForPdf(account, permissions, range);

            var shop = d.Shop();

            return ReportPdfs.SalesReport(sales, range.From, range.To, shop, DocumentLogo.Load(shop.LogoPath), d.Now);
        }, "Sales PDF");
    }

    // Tone per rank colour index, read by Show for each top product.
    private static readonly string[] RankTones = ["harvest", "brand", "info", "info", "success", "warning"];
}
