/*
 * Runs the customer ledger page, which has two modes: a list of customers and one open customer's
 * statement. Typing in the search box starts a delayed search, and each new keystroke cancels the
 * one before it, so only the last edit reloads the list. Opening a customer reads the whole
 * statement once into _allRows. Date changes in Range then narrow that in memory into Rows. Print
 * and Excel always use the full statement, whatever dates are chosen.
 */
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Ledger;
using QuavaRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Interop.Export;
using QuavaRix.Printing.Data;
using QuavaRix.Printing.Documents;
using QuavaRix.Printing.Layout;

using System.Globalization;

namespace QuavaRix.Desktop.ViewModels.Ledger;

/// <summary>Customer account history.</summary>
[Page("ledger")]
public sealed partial class LedgerViewModel : KhataPage
{
    /// <summary>Long enough to feel instant, short enough to coalesce a burst of keystrokes.</summary>
    public static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(180);

    /// <summary>
    /// Printing services used only by the Print and Excel commands.
    /// </summary>
    private readonly PrintServices _printing;

    /// <summary>
    /// Holds the pending delayed search. It is replaced on every edit, so a search that has been
    /// overtaken is cancelled before its delay ends.
    /// </summary>
    private CancellationTokenSource? _typing;

    /// <summary>True once we have handled the optional <c>?customer=</c> hand-off, so a later refresh
    /// (after posting a payment) does not snap back to the list we opened with.</summary>
    private bool _openedFromParam;

    /// <summary>The chosen dates. The statement is read once for the whole account; this
    /// narrows it without another database round trip.</summary>
    public StatementRange Range { get; } = new();

    /// <summary>Every line the open customer has, before the dates are applied.</summary>
    private IReadOnlyList<StatementRow> _allRows = [];

    /// <summary>
    /// True when the list holds search matches. False when it shows the pending-balance fallback.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ListHeading), nameof(ListIcon))] private bool _showsSearchResults;

    [ObservableProperty] private string _search = string.Empty;

    /// <summary>Called when the value changes.</summary>
    partial void OnSearchChanged(string value)
    {
        // Cancels the previous search before starting a new one. Without this, every keystroke in
        // a burst would reload the list once its delay ran out.
        _typing?.Cancel();
        _typing = new();
        // The task is not awaited; SearchLaterAsync handles its own cancellation and load errors.
        _ = SearchLaterAsync(_typing.Token);
    }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(ListHeading), nameof(ListIcon), nameof(IsListEmpty))] private IReadOnlyList<LedgerCustomerRow> _customers = [];
    /// <summary>
    /// Setting this switches the page between list mode (null) and statement mode.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsDetail), nameof(IsList), nameof(Title), nameof(Subtitle))] private CustomerStatement? _statement;
    /// <summary>
    /// The filtered view of _allRows that the screen shows.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsStatementEmpty), nameof(EntriesText))] private IReadOnlyList<StatementRow> _rows = [];
    [ObservableProperty] private IReadOnlyList<SummaryCard> _cards = [];

    /// <summary>For example <c>Promised: 2026-07-14  ·  overdue</c>; null when there is no open promise.</summary>
    [ObservableProperty] private string? _promiseLine;
    /// <summary>
    /// True only when an open promise exists and is overdue on the backend's current date.
    /// </summary>
    [ObservableProperty] private bool _promiseOverdue;

    public LedgerViewModel(AppServices app, KhataBackend backend, PrintServices printing) : base(app, backend)
    {
        _printing = printing;
        // Any change to the dates re-filters Rows at once without reading the database again.
        Range.PropertyChanged += OnRangeChanged;
    }

    public override string Title => Statement?.Customer.Name ?? "Customer Ledger";
    public override string Subtitle => Statement is null ? "Pick a customer to open their account" : "View individual customer transaction history";
    public override string Icon => "book-open";

    public bool IsDetail => Statement is not null;
    public bool IsList => Statement is null;

    public string ListHeading => ShowsSearchResults ? "Search results" : "Customers with pending balance";
    public string ListIcon => ShowsSearchResults ? "search" : "triangle-alert";
    public bool IsListEmpty => IsLoaded && Customers.Count == 0;
    public bool IsStatementEmpty => Rows.Count == 0;
    /// <summary>
    /// For example, a range that keeps 3 of 12 lines reads "3 of 12 entries in these dates"; with
    /// no range it reads "12 entries".
    /// </summary>
    public string EntriesText => Range.IsSet ? $"{Rows.Count} of {_allRows.Count} entries in these dates" : $"{_allRows.Count} entries";

    public string HeaderInitial => KhataText.Initial(Statement?.Customer.Name);
    /// <summary>
    /// Missing parts become empty, so a customer with only a phone number shows " |  | " followed
    /// by the number.
    /// </summary>
    public string HeaderDetails => Statement?.Customer is { } c ? $"{c.FatherName ?? string.Empty} | {c.Village ?? string.Empty} | {c.Phone ?? string.Empty}" : string.Empty;

    /// <summary>Two-way worked both as buyer and seller, so the cards split sales from purchases.</summary>
    public bool IsTwoWay => Statement?.TwoWay is not null;

    /// <summary>Print and Excel export everything while the screen is filtered; this names that.</summary>
    public static string ExportCoversAll => "Print and Excel cover every date";

    /// <summary>
    /// Reloads whatever the page is showing. The customer parameter is used only on the first load.
    /// </summary>
    protected override Task OnLoadAsync()
    {
        // Arriving from "record payment" lands on that customer's statement rather than on an empty list.
        if (!_openedFromParam && long.TryParse(Param("customer"), NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var customerId))
        {
            _openedFromParam = true;
            return LoadStatement(customerId);
        }

        return Statement is { } open ? LoadStatement(open.Customer.Id) : LoadList();
    }

    private Task LoadList()
    {
        // The trimmed query is captured now, before the work is handed to LoadDataAsync.
        var query = Search.Trim();
        return LoadDataAsync(() =>
        {
            // An empty query skips the search. A query with no matches falls back to pending
            // customers, so "zz" with no hits shows the "Customers with pending balance" heading.
            var found = query.Length == 0 ? [] : Backend.SearchCustomers(query);
            var shown = found.Count > 0 ? found : Backend.PendingCustomers();
            // The first item records whether the list really holds search matches.
            return (found.Count > 0, shown.Select(c => new LedgerCustomerRow(c)).ToList());
        }, list =>
        {
            ShowsSearchResults = list.Item1;
            Customers = list.Item2;
        }, MainSlot);
    }

    private async Task SearchLaterAsync(CancellationToken token)
    {
        try
        {
            // Cancellation during the delay throws TaskCanceledException, which ends the search
            // quietly.
            await Task.Delay(SearchDelay, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Checked again after the delay: if a statement was opened meanwhile, the list is not
        // reloaded behind it.
        if (!token.IsCancellationRequested && IsList)
        {
            try
            {
                await LoadList();
            }
            catch (InvalidOperationException exception)
            {
                // A failed load shows its message on the page instead of escaping the unawaited
                // task.
                LoadError = exception.Message;
            }
        }
    }

    /// <summary>Applies the search immediately when the user presses Search.</summary>
    public Task SearchNow()
    {
        // Stops a pending delayed search so it does not load the list a second time after this
        // one.
        _typing?.Cancel();
        return LoadList();
    }

    /// <summary>
    /// A null row does nothing.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Open(LedgerCustomerRow row) => row is null ? Task.CompletedTask : LoadStatement(row.Customer.Id);

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Back()
    {
        // Clears the open account and its dates, so the next customer opens unfiltered.
        Statement = null;
        Rows = [];
        _allRows = [];
        Range.Clear();
        return LoadList();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Refresh() => Statement is { } open ? LoadStatement(open.Customer.Id) : LoadList();

    /// <summary>
    /// Reloads on window activation only while a statement is open and no dialog is showing.
    /// </summary>
    public Task OnWindowActivated() => Statement is not null && Dialog is null ? Refresh() : Task.CompletedTask;

    [RelayCommand]
    private void ClearRange() => Range.Clear();

    /// <summary>
    /// Reads the statement, the open promise and today's date together. It then fills the promise
    /// line, the summary cards and the rows, in that order.
    /// </summary>
    private async Task LoadStatement(long customerId)
    {
        (CustomerStatement? Statement, RecoveryPromise? Promise, DateOnly Today, IReadOnlyList<StatementRow> Rows) read = default;
        // If LoadDataAsync reports false, the method returns and leaves the current screen as it
        // is.
        if (!await LoadDataAsync(() =>
        {
            var found = Backend.CustomerStatement(customerId);
            var allLines = found?.Lines.Select(l => new StatementRow(l, false)).ToList() ?? [];
            // Today comes from the backend with the rest, so the overdue check uses the backend's
            // date.
            return (Statement: found, Promise: Backend.OpenPromise(customerId), Today: Backend.Today, Rows: (IReadOnlyList<StatementRow>)allLines);
        }, r => read = r, MainSlot)) return;

        // A null statement means the customer no longer exists, so the page goes back to the list.
        if (read.Statement is not { } statement)
        {
            App.Toasts.Error("That customer no longer exists.", "Cannot open the ledger");
            await Back();
            return;
        }

        if (read.Promise is { } promise)
        {
            var overdue = promise.IsOverdueOn(read.Today);
            var note = (promise.Note ?? string.Empty).Trim();
            // With a note, the line reads "Promised: date  ·  overdue  ·  note". The overdue part
            // appears only when it applies.
            PromiseLine = $"Promised: {Fmt.Date(promise.DueDate)}{(overdue ? "  ·  overdue" : string.Empty)}" + (note.Length == 0 ? string.Empty : $"  ·  {note}");
            PromiseOverdue = overdue;
        }
        else { PromiseLine = null; PromiseOverdue = false; }

        // Cards appear in a fixed order: Sales, then Purchased From for two-way customers, Paid,
        // From Advance when shown, and the outstanding balance. That gives three to five cards.
        var list = new List<SummaryCard> { new("Total Sales", Fmt.Money(statement.Totals.Sales), "info", "shopping-bag") };
        if (statement.TwoWay is { } twoWay) list.Add(new SummaryCard("Purchased From", Fmt.Money(twoWay.Purchased), "harvest", "truck"));
        list.Add(new SummaryCard("Total Paid", Fmt.Money(statement.Totals.Paid), "success", "wallet"));
        if (statement.ShowsFromAdvance) list.Add(new SummaryCard("From Advance", Fmt.Money(statement.Totals.FromAdvance), "info", "piggy-bank"));
        list.Add(new SummaryCard(statement.OutstandingLabel, Fmt.Money(statement.Outstanding), "warning", "scale"));
        Cards = list;

        // _allRows is set before Statement and ApplyRange, so the row count and filter use the new
        // customer's lines.
        _allRows = read.Rows ?? [];
        Statement = statement;
        ApplyRange();
        // These values depend on Statement but are not listed on its attribute, so they are raised
        // here.
        OnPropertyChanged(nameof(HeaderInitial));
        OnPropertyChanged(nameof(HeaderDetails));
        OnPropertyChanged(nameof(IsTwoWay));
    }

    /// <summary>Applied whenever the dates change.</summary>
    private void OnRangeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => ApplyRange();

    /// <summary>Prints the account behind the current screen.</summary>
    [RelayCommand]
    public async Task Print()
    {
        // Copied to a local, so the print uses the statement open at the click even if the user
        // navigates away.
        var statement = Statement;
        if (statement is null || !PrintActions.Guard(App, "Print")) return;

        await PrintActions.PrintAsync(App, _printing, d =>
        {
            var shop = d.Shop();
            // Prints the whole statement, whatever range is shown on screen.
            return StatementPdf.Customer(statement, true, shop, DocumentLogo.Load(shop.LogoPath), d.Now);
        }, "Print");
    }

    /// <summary>Exports the account as a worksheet.</summary>
    [RelayCommand]
    public async Task Excel()
    {
        var statement = Statement;
        if (statement is null || !PrintActions.Guard(App, "Excel")) return;

        // Exports statement.Lines rather than Rows, so the date filter does not apply.
        await PrintActions.ExportAsync(App, _printing, x => ExcelExports.CustomerLedger(
            statement.Customer, StatementExports.Entries(statement.Lines), x.Settings, x.Now,
            StatementExports.Totals(statement.Totals), StatementExports.ItemsBySale(statement.Lines)), "Excel");
    }

    /// <summary>Narrows the account's lines to the chosen dates. The running balance is left as it is.</summary>
    private void ApplyRange() => Rows = _allRows.Where(r => Range.Includes(r.Day)).ToList();
}
