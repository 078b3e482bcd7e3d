/*
 * Switches between a searchable supplier list and one supplier's statement; a null Statement means
 * the list is showing. LoadStatement fetches the statement and the supplier's payment receipts in
 * one backend call, links payment lines to receipts, builds the summary cards, then stores every
 * line and filters it by Range into Rows. Any Range change re-filters through OnRangeChanged,
 * while Print and Excel work from the whole statement. A numeric "supplier" page parameter opens
 * that statement directly, but only on the first load that sees it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Parties;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Ledger;
using static QuavaRix.Domain.Purchases.PaymentReceipts;
using QuavaRix.Interop.Export;
using QuavaRix.Printing.Documents;
using QuavaRix.Printing.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Ledger;

/// <summary>
/// Each supplier's account: the purchases he is owed for, every time he was paid, and the balance
/// left to pay.
/// </summary>
[Page("supplierLedger")]
public sealed partial class SupplierLedgerViewModel : KhataPage
{
    private readonly PrintServices _printing;
    /// <summary>
    /// Every line of the open statement. Rows is the date-filtered view of it, and EntriesText and
    /// RebuildHint count this full list.
    /// </summary>
    private IReadOnlyList<StatementRow> _allRows = [];
    /// <summary>
    /// Makes the "supplier" parameter apply once, so later loads reload the current statement or
    /// the list instead of reopening that supplier.
    /// </summary>
    private bool _openedFromParam;

    /// <summary>The dates the statement rows are narrowed to.</summary>
    public StatementRange Range { get; } = new();

    /// <summary>
    /// Each change reloads the list, but only while the list is showing and has loaded once (see
    /// OnSearchChanged).
    /// </summary>
    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListEmpty))]
    private IReadOnlyList<LedgerSupplierRow> _suppliers = [];

    // NotifyPropertyChangedFor makes `IsDetail` and `IsList` follow a Statement change for free.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetail), nameof(IsList), nameof(Title), nameof(Subtitle))]
    private SupplierStatement? _statement;

    /// <summary>
    /// Always a subset of _allRows, rebuilt by ApplyRange.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStatementEmpty), nameof(EntriesText))]
    private IReadOnlyList<StatementRow> _rows = [];

    [ObservableProperty] private IReadOnlyList<SummaryCard> _cards = [];

    /// <summary>
    /// The Range subscription means any change to the date range re-filters Rows at once.
    /// </summary>
    public SupplierLedgerViewModel(AppServices app, KhataBackend backend, PrintServices printing) : base(app, backend)
    {
        _printing = printing;
        Range.PropertyChanged += OnRangeChanged;
    }

    public override string Title => Statement?.Supplier.CompanyName ?? "Supplier Ledger";
    public override string Subtitle => Statement is null
        ? "Pick a supplier to open their account"
        : "Business done, payments made and balance payable";
    public override string Icon => "book-text";

    public bool IsDetail => Statement is not null;
    public bool IsList => Statement is null;

    /// <summary>
    /// Requires IsLoaded so the empty-list message does not appear before the first load finishes.
    /// </summary>
    public bool IsListEmpty => IsLoaded && Suppliers.Count == 0;
    public bool IsStatementEmpty => Rows.Count == 0;

    /// <summary>
    /// With a range set, 3 of 10 lines in range reads "3 of 10 entries in these dates"; without
    /// one, "10 entries".
    /// </summary>
    public string EntriesText => Range.IsSet
        ? $"{Rows.Count} of {_allRows.Count} entries in these dates"
        : $"{_allRows.Count} entries";

    public string HeaderInitial => KhataText.Initial(Statement?.Supplier.CompanyName);

    /// <summary>Contact person, phone and city for the header line.</summary>
    public string HeaderDetails => Statement is { } s
        ? KhataText.Join("  |  ", s.Supplier.ContactPerson, s.Supplier.Phone, s.Supplier.City)
        : string.Empty;

    /// <summary>Shown when purchases are recorded but the statement has no lines.</summary>
    public string? RebuildHint => Statement is { } s && s.Bills > 0 && _allRows.Count == 0
        ? $"{s.Bills} purchase{(s.Bills == 1 ? string.Empty : "s")} recorded — reprint them to rebuild this statement."
        : null;

    public static string ExportCoversAll => "Print and Excel cover every date";

    protected override Task OnLoadAsync()
    {
        // A missing or non-numeric parameter falls through to the reload below.
        if (!_openedFromParam && long.TryParse(Param("supplier"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            _openedFromParam = true;
            return LoadStatement(id);
        }

        // On a later load, an open statement is reloaded rather than the list.
        return Statement is { } s ? LoadStatement(s.Supplier.Id) : LoadList();
    }

    partial void OnSearchChanged(string value)
    {
        // The returned task is discarded; SearchNow catches InvalidOperationException itself and
        // shows the message through LoadError.
        if (IsList && IsLoaded)
        {
            _ = SearchNow();
        }
    }

    private Task LoadList()
    {
        // Emptiness is judged on the trimmed text, but SearchSuppliers gets the text as typed.
        // Both are captured now, so edits made while the load runs do not change it.
        var query = Search.Trim();
        var search = Search;
        return LoadDataAsync(
            () => (query.Length == 0 ? Backend.Suppliers() : Backend.SearchSuppliers(search))
                .Select(s => new LedgerSupplierRow(s)).ToList(),
            rows => Suppliers = rows,
            MainSlot);
    }

    public async Task SearchNow()
    {
        try { await LoadList(); }
        catch (InvalidOperationException ex) { LoadError = ex.Message; }
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Open(LedgerSupplierRow? row)
        => row is null ? Task.CompletedTask : LoadStatement(row.Supplier.Id);

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Back()
    {
        // The rows are emptied before Range.Clear, so the ApplyRange it triggers filters an empty
        // list.
        Statement = null;
        Rows = [];
        _allRows = [];
        Range.Clear();
        return LoadList();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task Refresh() => Statement is { } s ? LoadStatement(s.Supplier.Id) : LoadList();

    /// <inheritdoc/>
    public Task OnWindowActivated() => Statement is not null && Dialog is null ? Refresh() : Task.CompletedTask;

    [RelayCommand]
    private void ClearRange() => Range.Clear();

    private async Task LoadStatement(long supplierId)
    {
        SupplierStatement? statement = null;
        IReadOnlyList<StatementRow> rows = [];
        // LoadDataAsync runs the backend work in the delegate and hands its result to the setter.
        // A false return means the failure was already reported, so nothing below runs.
        if (!await LoadDataAsync(() =>
            {
                var movement = Backend.SupplierStatement(supplierId);
                var all = movement?.Lines.Select(l => new StatementRow(l, true)).ToList() ?? [];
                // Links each payment line to its receipt so the row can edit that same PR.
                MatchPayments(all, Backend.SupplierPaymentReceipts(supplierId));
                return (movement, (IReadOnlyList<StatementRow>)all);
            },
            r => (statement, rows) = r, MainSlot))
        {
            return; // the backend failure is reported
        }

        // A null statement means the backend found no such supplier, so the user is told and the
        // list is shown again.
        if (statement is null)
        {
            App.Toasts.Error("That supplier no longer exists.", title: "Cannot open the ledger");
            await Back();
            return;
        }

        var cards = new List<SummaryCard>
        {
            new("Purchased", Fmt.Money(statement.Totals.Business), "info", "package"),
            new("Paid", Fmt.Money(statement.Totals.Paid), "success", "wallet"),
        };
        if (statement.SaleTotals is { } sale)
        {
            cards.Add(new SummaryCard("Sold to Them", Fmt.Money(sale.Sold), "brand", "store"));
        }

        // The payable card shows the absolute amount, and its tone carries the sign. For example,
        // Payable −500 shows 500 in "danger", and +500 shows 500 in "warning".
        cards.Add(new SummaryCard(statement.PayableLabel, Fmt.Money(decimal.Abs(statement.Payable)),
            statement.Payable >= 0 ? "warning" : "danger", "scale"));

        // _allRows and Statement are set before ApplyRange, which keeps the current range on
        // refresh. The header values are computed from Statement but are not in its
        // NotifyPropertyChangedFor list, so they are raised here by hand.
        Cards = cards;
        _allRows = rows;
        Statement = statement;
        ApplyRange();
        OnPropertyChanged(nameof(HeaderInitial));
        OnPropertyChanged(nameof(HeaderDetails));
        OnPropertyChanged(nameof(RebuildHint));
        OnPropertyChanged("IsLinked");
    }

    private void OnRangeChanged(object? sender, PropertyChangedEventArgs e) => ApplyRange();

    /// <summary>
    /// Links each payment line to the first unused receipt with the same date and amount; a line
    /// with no match is left as it is.
    /// </summary>
    internal static void MatchPayments(IReadOnlyList<StatementRow> rows,
        IReadOnlyList<SupplierPaymentReceipt> payments)
    {
        // Only receipts with a positive amount can match. Each match is removed, so two payments
        // of the same amount on the same day take two different receipts, in list order.
        var remaining = payments.Where(p => p.Amount > 0m).ToList();
        foreach (var row in rows.Where(r => r.Line.Entry.TransactionType == "Payment"
                                            && r.Line.Entry.Amount < 0m))
        {
            // A payment line stores the amount as negative. A line on day D for −2,000 matches a
            // receipt dated D for 2,000.
            var match = remaining.FirstOrDefault(p => p.PaymentDate == row.Line.Entry.TransactionDate
                                                      && p.Amount == -row.Line.Entry.Amount);
            if (match is null)
            {
                continue;
            }

            remaining.Remove(match);
            row.PaymentId = match.PaymentId;
            row.PrNumber = match.PrNumber;
        }
    }

    [RelayCommand]
    public async Task EditPr(StatementRow? row)
    {
        // Only payment lines linked to a receipt by MatchPayments can be edited, and only while a
        // statement is open.
        if (row?.PaymentId is not { } paymentId || Statement is not { } statement)
        {
            return;
        }

        // The dialog saves through SetPaymentReceipt for the current User. After a confirmed save
        // the statement is reloaded, so the row shows the new receipt number.
        var dialog = new SupplierPrDialog(statement.Supplier.CompanyName,
            row.DateText + " · " + row.CreditText, row.PrNumber,
            pr => Backend.SetPaymentReceipt(User, paymentId, pr));
        if (await ShowAsync(dialog))
        {
            App.Toasts.Success("Receipt number saved.", title: statement.Supplier.CompanyName);
            await LoadStatement(statement.Supplier.Id);
        }
    }

    /// <summary>
    /// Each row is kept or dropped by Range.Includes on its Day.
    /// </summary>
    private void ApplyRange()
        => Rows = _allRows.Where(r => Range.Includes(r.Day)).ToList();

    /// <summary>
    /// Prints the whole statement — never narrowed by the date range (see <see cref="ExportCoversAll"/>).
    /// </summary>
    [RelayCommand]
    public async Task Print()
    {
        // Does nothing when no statement is open or when PrintActions.Guard returns false.
        if (Statement is not { } statement || !PrintActions.Guard(App, "Print"))
        {
            return;
        }

        // The statement is captured when the command runs. The shop details, logo and supplier
        // items are read from the data passed to the delegate.
        await PrintActions.PrintAsync(App, _printing,
            data =>
            {
                var shop = data.Shop();
                return StatementPdf.Supplier(statement,
                    data.SupplierItems(statement.Supplier.Id), withSummary: true, shop,
                    DocumentLogo.Load(shop.LogoPath), data.Now);
            },
            "Print");
    }

    /// <summary>
    /// The whole statement to a worksheet, with the supplier's purchase items alongside.
    /// </summary>
    [RelayCommand]
    public async Task Excel()
    {
        // Uses the same checks as Print.
        if (Statement is not { } statement || !PrintActions.Guard(App, "Excel"))
        {
            return;
        }

        // Entries and totals come from the full statement lines, not from the filtered Rows.
        await PrintActions.ExportAsync(App, _printing,
            x => ExcelExports.SupplierLedger(statement.Supplier, StatementExports.Entries(statement.Lines),
                x.Settings, x.Now, StatementExports.Totals(statement.Totals),
                x.Data.SupplierItems(statement.Supplier.Id)),
            "Excel");
    }
}
