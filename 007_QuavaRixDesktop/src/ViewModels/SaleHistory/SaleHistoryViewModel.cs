using System.ComponentModel;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.ViewModels.Returns;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Interop.Export;
using QuavaRix.Printing.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.SaleHistory;

/// <summary>
/// The sale list — every retail bill, and every wholesale bill when the shop sells to
/// shops. One table for both, with a scope switch for anyone who wants only one side.
///
/// The scope switch only appears on a shop that sells to other shops. A pure retail shop
/// opens straight onto its history with nothing to switch between.
///
/// The settings, type chips, and the rows come back together from one pass, so the
/// header's totals and the list underneath can never be out of step. Switching tabs keeps
/// the old rows on screen until the new set lands, so the table never blanks between views.
///
/// Export writes exactly the rows on screen, with the search, type filter and range applied.
/// </summary>
[Page("sales")]
public sealed partial class SaleHistoryViewModel : DialogPageViewModel
{
    /// <summary>
    /// Typing-to-list delay. A burst of keystrokes costs one query, and the sequence counter
    /// lets only the latest typed search reload the list.
    /// </summary>
    public const int SearchDebounceMs = 250;

    private readonly SaleHistoryBackend _backend;
    private readonly ReturnsActions _returns;
    private readonly PrintServices _printing;

    /// <summary>
    /// Latest search load wins.
    /// </summary>
    private int _searchSequence;
    private DateTime _from;
    private DateTime _to;

    private ShopSettings _settings = new(new Dictionary<string, string>());

    [ObservableProperty] private IReadOnlyList<SaleHistoryRow> _rows = [];
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _quickFilter = "Today";
    [ObservableProperty] private DateTime? _pickedDay;
    [ObservableProperty] private SaleScope _scope = SaleScope.Both;
    [ObservableProperty] private string? _saleType;
    [ObservableProperty] private string? _listError;
    [ObservableProperty] private SaleHistoryRow? _selectedRow;

    public SaleHistoryViewModel(
        AppServices app,
        SaleHistoryBackend backend,
        ReturnsBackend returns,
        PrintServices printing) : base(app)
    {
        _backend = backend;
        _printing = printing;
        _returns = new ReturnsActions(app, returns, ReturnEntryPoint.SaleHistory);
    }

    public override bool ReloadsOnShopChange => true;

    public IReadOnlyList<FilterChip> QuickChips { get; } = SaleHistoryFilters.QuickChips
        .Select(c => new FilterChip(c, c, "brand")).ToList();

    public IReadOnlyList<FilterChip> ScopeChips { get; } =
    [
        new("All bills", SaleScope.Both.ToString(), "brand"),
        new("Customers", SaleScope.Retail.ToString(), "brand"),
        new("Shops", SaleScope.Wholesale.ToString(), "brand"),
    ];

    /// Sale types exist only on a wholesale bill — on a shop that does not sell to shops
    /// there is nothing to filter by, so the row is not shown at all.
    public IReadOnlyList<FilterChip> TypeChips { get; private set; } = [];

    public override string Title => "Sale History";

    public override string Subtitle =>
        WholesaleEnabled ? "Every bill — to customers and to shops" : "Search and view all past sales with item details";

    public override string Icon => "history";

    /// The table and header fill the area between the header and the footer; the rest of
    /// the page is padded and scrolled.
    public override bool FullBleed => true;

    /// Drives which controls are drawn — the scope switch and the sale-type row both
    /// disappear on a shop that has not opted into shop-to-shop sales.
    public bool WholesaleEnabled => _settings.WholesaleEnabled;

    private SignedInUser User => App.Shell.User ?? throw new InvalidOperationException("Sign in to see the sale history.");

    /// <summary>
    /// Custom shows the actual dates; every other filter shows its chip name.
    /// </summary>
    public string RangeLabel => QuickFilter == "Custom" ? $"{Fmt.Date(_from)} — {Fmt.Date(_to)}" : QuickFilter;

    /// <summary>
    /// What the Day chip reads. The owner's picked day is kept in <c>PickedDay</c> so
    /// reopening the picker starts where they left the calendar, and so the label still
    /// names the day they picked.
    /// </summary>
    public string DayChipLabel => QuickFilter == "Day" && PickedDay is { } d ? Fmt.Date(d) : "Pick a day";

    /// The Day chip stays highlighted — the list is still filtered to one day — with the
    /// picked date printed where "Pick a day" used to be.
    public bool IsDayFilter => QuickFilter == "Day";

    /// The range the list is showing.
    public DateTime From => _from;

    public DateTime To => _to;

    /// The search meter reads "searching" for a typed query.
    public bool HasSearch => SearchText.Trim().Length > 0;

    /// The summary boxes above the list. Recomputed from the rows on every read rather than
    /// kept in sync by hand, so a row is never shown against a stale total.
    public HistorySummary Summary => SaleHistoryFilters.Summarise(Rows.Select(r => r.Sale).ToList());

    public string CountText => $"{Summary.Count} Sales";

    public string TotalText => "Total: " + Fmt.Money(Summary.Total);

    public string PaidText => "Paid: " + Fmt.Money(Summary.Paid);

    /// Zero balance is not shown.
    public bool HasBalance => Summary.Balance > 0m;

    public string BalanceText => "Balance: " + Fmt.Money(Summary.Balance);

    /// Shown only once loaded, with no load error and no rows. Also folds in
    /// <c>ListError</c>, so the empty box's notifications (<see cref="OnPropertyChanged"/>
    /// below) cover both reasons it changes.
    public bool IsEmpty => IsLoaded && ListError is null && Rows.Count == 0;

    public string EmptyText => HasSearch
        ? $"No results for \"{SearchText.Trim()}\""
        : "No sales found for this period";

    /// Export writes what is on screen — an empty list leaves its Excel and Print PDF
    /// buttons off.
    public bool CanExport => Rows.Count > 0;

    /// <summary>
    /// The Delete hint appears only when at least one visible row may be deleted.
    /// </summary>
    public string KeysHint => Rows.Any(r => r.ShowsDelete)
        ? "↑ ↓ move  ·  Enter: show items  ·  Delete: delete sale"
        : "↑ ↓ move  ·  Enter: show items";

    protected override Task OnLoadAsync()
    {
        // Throws when nobody is signed in.
        _ = User;

        // A fresh entry into Sale History opens on Today.
        if (_from == default)
        {
            var f = SaleHistoryFilters.Range("Today", _backend.Now);
            _from = f.Start;
            _to = f.End;
        }
        return Reload(throwOnError: true, firstLoad: true);
    }

    /// <summary>
    /// Public refresh entry point — called after a sale, return, or payment elsewhere and
    /// keeps whatever search and filter the owner had chosen.
    /// </summary>
    public Task Reload() => Reload(throwOnError: false, firstLoad: false);

    /// <summary>
    /// Query failures land in ListError rather than the empty-state copy, so a locked
    /// database does not read as "nothing in this period".
    /// </summary>
    private async Task Reload(bool throwOnError, bool firstLoad)
    {
        // From here down every input is copied into a local before the load starts. A chip clicked
        // while this load is in flight changes the fields, not this query, and the later reload
        // carries the new values.
        var from = _from;
        var to = _to;
        var saleType = SaleType;
        var query = SearchText.Trim();
        var scope = Scope;
        // The scope the owner chose, before EffectiveScope folds it against the wholesale setting;
        // the Scope property itself is never rewritten, so the switch keeps its position.
        var chosenScope = scope;
        var user = App.Shell.User;
        var showsReturns = ReturnsBackend.ShowsReturnsList(user);
        var mayAdjust = ReturnsBackend.ShowsAdjust(user);

        // Captured here with the other inputs so the query, which may run off the UI thread, sees
        // one consistent snapshot rather than fields that a click can change mid-load.
        var settings = _settings;

        // Loading must not wipe what is on screen — the new set lands in one assignment
        // below, and until then the old rows stay.
        if (!firstLoad)
        {
            // Before the query runs, this marks the newly chosen chips while the old rows stay on
            // screen.
            RefreshState();
        }

        try
        {
            await LoadDataAsync(
                Query,
                result =>
                {
                    // Settings and type chips are taken from the result only on the first load,
                    // matching the read in Wrap; later results carry back the same settings object
                    // they were given.
                    if (firstLoad)
                    {
                        _settings = result.Settings;
                        TypeChips = result.Types;
                    }
                    // Keep the widget's selection in step with what the query actually
                    // applied.
                    if (result.AppliedType != SaleType)
                    {
                        SaleType = result.AppliedType;
                    }
                    ListError = null;
                    // One assignment swaps the whole list, and RefreshState then raises every
                    // total and label derived from it in the same pass.
                    Rows = result.Rows;
                    RefreshState();
                },
                MainSlot);
        }
        // Not catch (Exception): a cancelled load must not surface as an error box.
        catch (Exception ex) when (ex is InvalidOperationException or DomainException)
        {
            // Rows are cleared on failure so the totals and export buttons never describe a list
            // from before the error.
            Rows = [];
            if (throwOnError)
            {
                // On the first load the failure is rethrown for the page loader to show, instead
                // of landing in ListError.
                throw new InvalidOperationException(ex.Message, ex);
            }
            ListError = ex.Message;
            RefreshState();
        }

        (ShopSettings Settings, List<FilterChip> Types, string? AppliedType,
            List<SaleHistoryRow> Rows) Query()
        {
            try
            {
                return Wrap();
            }
            catch (SqliteException ex)
            {
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        (ShopSettings Settings, List<FilterChip> Types, string? AppliedType,
            List<SaleHistoryRow> Rows) Wrap()
        {
            // Settings are read from the database only on the first load; later reloads reuse the
            // copy captured before the await, so the type chips and scope switch stay as they were
            // when the page opened.
            var read = firstLoad ? _backend.Settings() : settings;
            var types = SaleHistoryFilters.TypeChips(read.WholesaleEnabled)
                .Select(c => new FilterChip(c.Label, c.Value, SaleHistoryRow.ToneOf(c.Value))).ToList();

            // A type chip that was stranded by a settings change — the owner turned Wholesale
            // sales off while a chip was still selected — must not quietly filter to
            // nothing afterwards, so anything the current chip list cannot show is cleared
            // rather than applied.
            var applied = saleType is not null && !types.All(c => c.Value != saleType) ? saleType : null;
            var effective = SaleHistoryFilters.EffectiveScope(chosenScope, read.WholesaleEnabled);
            var sales = _backend.History(from, to, applied, query, effective);
            // Delete and Adjust visibility are fixed per row at query time from the settings just
            // read, the user captured before the load and the bill's own state; a deleted bill
            // never offers Adjust.
            var rows = sales.Select(s => new SaleHistoryRow(s,
                SaleHistoryBackend.ShowsDelete(read.DeleteSaleEnabled, user, s), showsReturns)
            {
                ShowsAdjust = mayAdjust && !s.IsDeleted,
            }).ToList();
            return (read, types, applied, rows);
        }
    }

    /// <summary>
    /// Marks the selected chips and re-raises everything derived from the rows, the range
    /// and the settings.
    /// </summary>
    private void RefreshState()
    {
        foreach (var chip in QuickChips)
        {
            chip.IsSelected = chip.Value == QuickFilter;
        }
        foreach (var chip in ScopeChips)
        {
            chip.IsSelected = chip.Value == Scope.ToString();
        }
        foreach (var chip in TypeChips)
        {
            chip.IsSelected = chip.Value == SaleType;
        }
        // TypeChips has a private setter with no notification of its own, so it is raised here
        // once the first load replaces it.
        OnPropertyChanged(nameof(TypeChips));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(WholesaleEnabled));
        OnPropertyChanged(nameof(RangeLabel));
        OnPropertyChanged(nameof(DayChipLabel));
        OnPropertyChanged(nameof(IsDayFilter));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(PaidText));
        OnPropertyChanged(nameof(HasBalance));
        OnPropertyChanged(nameof(BalanceText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(KeysHint));
        OnPropertyChanged(nameof(HasSearch));
    }

    /// <summary>
    /// IsEmpty depends on IsLoaded and ListError, so it is raised whenever either changes.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // IsEmpty is not regenerated alongside IsLoaded or ListError, so it is raised by hand
        // whenever either one changes. It goes through base to avoid re-entering this override.
        if (e.PropertyName is nameof(IsLoaded) or nameof(ListError))
        {
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsEmpty)));
        }
    }

    /// <summary>
    /// Typing reloads after <see cref="SearchDebounceMs"/>, and only if no later keystroke
    /// or search has happened in the meantime.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        // Each keystroke takes a new number. A delayed reload runs only if its number is still the
        // latest after the delay, so a burst of typing costs one query.
        var mine = ++_searchSequence;
        _ = Debounced();

        async Task Debounced()
        {
            await Task.Delay(SearchDebounceMs);
            // IsLoaded stops a keystroke made before the first load from starting a reload of its
            // own.
            if (mine == _searchSequence && IsLoaded)
            {
                await Reload();
            }
        }
    }

    /// <summary>
    /// Searches at once — see <see cref="SearchDebounceMs"/>. Moving the sequence on stops
    /// a pending typed search from reloading again.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task SearchNow()
    {
        // Bumping the counter makes any typed search still waiting in its delay find itself stale
        // and skip its reload.
        _searchSequence++;
        return Reload();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task ClearSearch()
    {
        // Setting the text starts a debounced reload; the SearchNow call right after cancels it by
        // moving the counter, so only one reload runs.
        SearchText = string.Empty;
        return SearchNow();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task SetQuick(string? chip)
    {
        if (chip is null)
        {
            return Task.CompletedTask;
        }
        // A quick chip replaces any Day-picker choice.
        var (from, to) = SaleHistoryFilters.Range(chip, _backend.Now);
        _from = from;
        _to = to;
        QuickFilter = chip;
        // A quick chip drops any picked day, so the Day chip goes back to its prompt.
        PickedDay = null;
        return Reload();
    }

    /// <summary>
    /// Opens the calendar at the picked day, or today when nothing has been picked yet.
    /// </summary>
    [RelayCommand]
    public async Task PickDay()
    {
        var now = _backend.Now;
        // Reopening the picker starts at the day already picked, but only while the Day filter is
        // active; any other filter opens on today.
        var current = QuickFilter == "Day" && PickedDay is { } d ? d : now.Date;
        if (await ShowAsync<DateTime?>(new DayPickerDialog(current, now)) is not { } day)
        {
            return;
        }
        await ApplyDay(DateOnly.FromDateTime(day));
    }

    public Task ApplyDay(DateOnly day)
    {
        var (from, to) = SaleHistoryFilters.Day(day);
        _from = from;
        _to = to;
        QuickFilter = "Day";
        // The day is kept as midnight of that date, matching what DayChipLabel formats and what
        // PickDay reopens the calendar on.
        PickedDay = day.ToDateTime(TimeOnly.MinValue);
        return Reload();
    }

    [RelayCommand]
    public async Task PickRange()
    {
        if (await ShowAsync<(DateTime From, DateTime To)?>(new DateRangeDialog(_from, _to, _backend.Now))
            is not { } range)
        {
            return;
        }
        await ApplyRange(DateOnly.FromDateTime(range.From), DateOnly.FromDateTime(range.To));
    }

    public Task ApplyRange(DateOnly start, DateOnly end)
    {
        var (from, to) = SaleHistoryFilters.Custom(start, end);
        _from = from;
        _to = to;
        QuickFilter = "Custom";
        // A custom range clears the picked day so DayChipLabel falls back to "Pick a day".
        PickedDay = null;
        return Reload();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task SetScope(string? scope)
    {
        // A value that does not parse is ignored and the list is left as it is.
        if (Enum.TryParse<SaleScope>(scope, out var parsed))
        {
            Scope = parsed;
            return Reload();
        }
        return Task.CompletedTask;
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task SetType(FilterChip? chip)
    {
        // A null chip clears the type filter.
        SaleType = chip?.Value;
        return Reload();
    }

    /// <summary>
    /// Re-queries the database, so a sale taken elsewhere shows up.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Refresh() => Reload();

    /// <summary>
    /// Expanding loads the bill's items the first time. A load that fails leaves the row
    /// expandable — retrying on the next expand beats caching an empty table against a bill
    /// that did have lines.
    /// </summary>
    [RelayCommand]
    public void Toggle(SaleHistoryRow? row)
    {
        if (row is null)
        {
            return;
        }
        SelectedRow = row;
        // Collapsing never re-queries; items already loaded stay cached on the row for the next
        // expand.
        if (row.IsExpanded)
        {
            row.IsExpanded = false;
            return;
        }
        // Items are loaded once per row object. A reload builds new rows, so the next expand reads
        // them fresh.
        if (row.Items is null)
        {
            try
            {
                var bill = _backend.Bill(row.Sale);
                // When the bill is gone, null is passed for its returns, so a missing bill does
                // not throw.
                row.Load(bill, bill is null ? null : _backend.Returns(bill));
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
            {
                App.Toasts.Error(ex.Message, "Could not load the items");
                // Returning before IsExpanded is set leaves the row collapsed, with Items still
                // null, so the next expand tries again.
                return;
            }
        }
        row.IsExpanded = true;
    }

    public bool CanReturn => ReturnsBackend.ShowsReturn(App.Shell.User);

    [RelayCommand]
    public async Task Return(SaleHistoryRow? row)
    {
        if (row is null)
        {
            return;
        }
        // The list reloads only when the return actually changed something.
        if (await _returns.ReturnAsync(this, row.Sale.IsWholesale, row.Sale.Id))
        {
            await Reload();
        }
    }

    public bool CanAdjust => ReturnsBackend.ShowsAdjust(App.Shell.User);

    [RelayCommand]
    public async Task Adjust(SaleHistoryRow? row)
    {
        // A deleted bill is skipped here as well as in its row's ShowsAdjust, so the command
        // cannot reach one through another path.
        if (row is null || row.Sale.IsDeleted)
        {
            return;
        }
        if (await _returns.AdjustAsync(this, row.Sale.Id, row.Sale.IsWholesale, _printing))
        {
            await Reload();
        }
    }

    public bool CanOpenReturn => ReturnsBackend.ShowsOpenReturn(App.Shell.User);

    public bool CanListOpenReturns => ReturnsBackend.ShowsOpenReturnsList(App.Shell.User);

    [RelayCommand]
    public async Task OpenReturn()
    {
        if (await _returns.OpenReturnAsync(this, _printing))
        {
            await Reload();
        }
    }

    [RelayCommand]
    public async Task OpenReturns()
    {
        // Same reasoning as OpenReturn.
        if (await _returns.OpenReturnsListAsync(this, _printing))
        {
            await Reload();
        }
    }

    /// <summary>
    /// Lists the returns recorded against a bill, for rows that show the returns list.
    /// </summary>
    [RelayCommand]
    public async Task ViewReturns(SaleHistoryRow? row)
    {
        if (row is null || !row.ShowsReturnsList)
        {
            return;
        }
        if (await _returns.ViewReturnsAsync(this, row.Sale.IsWholesale, row.Sale.Id, row.InvoiceNumber))
        {
            await Reload();
        }
    }

    /// <summary>
    /// Re-reads the bill from the database rather than printing the one the row was built
    /// from — the figures on the slip should be the figures as they now are.
    /// </summary>
    [RelayCommand]
    public async Task Reprint(SaleHistoryRow? row)
    {
        if (row is null)
        {
            return;
        }
        Sale? bill;
        // Balances and returns stay null when the bill cannot be found, and the null check below
        // stops before anything prints.
        ReceiptBalances? balances = null;
        BillReturns? billReturns = null;
        try
        {
            bill = _backend.Bill(row.Sale);
            if (bill is not null)
            {
                balances   = _backend.ReceiptBalances(bill);
                billReturns = _backend.Returns(bill);
            }
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            App.Toasts.Error(ex.Message, "Reprint");
            return;
        }
        if (bill is null)
        {
            App.Toasts.Error("This invoice could not be loaded.", "Reprint");
            return;
        }
        var receipt = ReceiptPrint.ForSale(_printing, App.Toasts, bill, balances, isReprint: true,
            returns: billReturns);
        var dialog = new ReceiptDialog(bill, balances, reprint: true, _settings, receipt);
        // Fire-and-forget warm-up, so the dialog is not held back by the printer load.
        _ = receipt.OpenAsync();
        await ShowAsync<bool>(dialog);
    }

    /// Deletes after the list's own confirmation.
    [RelayCommand]
    public async Task Delete(SaleHistoryRow? row)
    {
        // Rows that hide the Delete button are refused here too, so the keyboard Delete key cannot
        // bypass the setting.
        if (row is null || !row.ShowsDelete)
        {
            return;
        }

        var confirm = await App.Dialogs.ConfirmAsync(
            DeleteTitle(row.Sale),
            DeleteMessage(row.Sale, _settings.CurrencySymbol),
            row.Sale.IsWholesale ? "Cancel bill" : "Delete sale",
            danger: true,
            cancelLabel: "Cancel");
        if (!confirm)
        {
            return;
        }

        try
        {
            // User throws when nobody is signed in, and that lands in the catch below as a toast.
            _backend.Delete(User, row.Sale);
            App.Toasts.Success($"Invoice {row.InvoiceNumber} deleted. Stock and balance reversed.", "Deleted");
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or NotSupportedException or SqliteException)
        {
            App.Toasts.Error(ex.Message, "Not deleted");
        }
        // The list reloads even after a failed delete, so the screen shows what the database now
        // holds.
        await Reload();
    }

    public static string DeleteTitle(Sale sale) => sale.IsWholesale ? "Cancel this bill?" : "Delete this sale?";

    public static string DeleteMessage(Sale sale, string symbol) =>
        $"Invoice {sale.InvoiceNumber}\n" +
        $"{sale.CustomerName ?? "Walk-in"} · {symbol}{DartText.ToStringAsFixed(sale.Total, 0)}\n\n" +
        "Stock goes back to the batches it came from, and the balance on the " +
        (sale.IsWholesale ? "shop" : "customer") + " khata is reversed. Both are recorded.\n\n" +
        "This cannot be undone.";

    /// <summary>
    /// Exports exactly the rows on screen — search query, type chip, and range all applied.
    /// </summary>
    [RelayCommand]
    public async Task ExportExcel()
    {
        if (!CanExport || !PrintActions.Guard(App, "Excel"))
        {
            return;
        }
        // Rows, range and the selected filters are copied before the await, so a reload during the
        // export cannot change what is written.
        var sales = Rows.Select(r => r.Sale).ToList();
        var from = _from;
        var to = _to;
        await PrintActions.ExportAsync(App, _printing,
            _ => ExcelExports.Sales(sales, from, to), "Excel");
    }

    [RelayCommand]
    public async Task PrintPdf()
    {
        if (!CanExport || !PrintActions.Guard(App, "Print PDF"))
        {
            return;
        }
        // Same snapshot as the Excel export, so the PDF matches the rows on screen when Print was
        // pressed.
        var sales = Rows.Select(r => r.Sale).ToList();
        var from = _from;
        var to = _to;
        await PrintActions.PrintAsync(App, _printing,
            d =>
            {
                var shop = d.Shop();
                return ReportPdfs.SalesReport(sales, from, to, shop,
                    QuavaRix.Printing.Documents.DocumentLogo.Load(shop.LogoPath), d.Now);
            },
            "Print PDF");
    }
}
