/*
 * Lists the wholesale bills returned by the backend for the current search text, letting a bill be
 * reprinted or cancelled. Each change to the search reloads the list, but only once the page has
 * loaded. A load also refreshes the shop settings that reprints use and decides a single time
 * whether the rows offer Cancel. Reprint loads the full bill and its balances, starts the printout
 * and shows the receipt dialog; Cancel asks for confirmation, calls the backend and reloads.
 */
using Microsoft.Data.Sqlite;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.ViewModels.Returns;
using QuavaRix.Desktop.ViewModels.SaleHistory;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// Wholesale Bills: the bills made out to shops and suppliers, newest first, searched by number
/// or party; a bill is reprinted, or cancelled by whoever may cancel.
/// </summary>
[Page("wholesaleBills")]
public sealed partial class WholesaleBillsViewModel : DialogPageViewModel
{
    private readonly WholesaleBackend _backend;
    private readonly PrintServices _printing;
    /// <summary>
    /// Empty settings until the first load replaces them with the backend's.
    /// </summary>
    private ShopSettings _settings = new(new Dictionary<string, string>());

    public WholesaleBillsViewModel(AppServices app, WholesaleBackend backend, PrintServices printing) : base(app)
    {
        _backend = backend;
        _printing = printing;
    }

    public override string Title => "Wholesale Bills";
    public override string Icon => "file-text";

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private IReadOnlyList<WholesaleBillRow> _rows = [];
    [ObservableProperty] private WholesaleBillRow? _selectedRow;

    /// <summary>
    /// Stays false before the first load, so an unloaded page never counts as empty.
    /// </summary>
    public bool IsEmpty => IsLoaded && Rows.Count == 0;

    private SignedInUser User => App.Shell.User ?? throw new InvalidOperationException("Sign in to see the wholesale bills.");

    protected override Task OnLoadAsync()
    {
        _ = User;
        try
        {
            _settings = _backend.Settings();
            // Worked out once per load and baked into every row; a change of user shows up only
            // after the next load.
            var showsCancel = WholesaleBackend.ShowsCancel(App.Shell.User);
            Rows = _backend.Bills(SearchText).Select(b => new WholesaleBillRow(b, showsCancel)).ToList();
        }
        catch (SqliteException ex) { throw new InvalidOperationException(ex.Message, ex); }
        // Raised again because IsEmpty also depends on IsLoaded, which the notification from Rows
        // does not cover.
        OnPropertyChanged(nameof(IsEmpty));
        return Task.CompletedTask;
    }

    partial void OnSearchTextChanged(string value)
    {
        // Each keystroke starts a fresh load whose task is discarded; edits made before the page
        // has loaded are ignored.
        if (IsLoaded) _ = LoadAsync();
    }

    public void ClearSearch() => SearchText = string.Empty;

    /// <summary>The bill's receipt again, printed and shown.</summary>
    [RelayCommand]
    public async Task Reprint(WholesaleBillRow? row)
    {
        if (row is null) return;
        Sale? bill;
        ReceiptBalances balances;
        try
        {
            bill = _backend.Bill(row.Bill.Id);
            // A bill the backend cannot find ends with a toast, and nothing is printed.
            if (bill is null) { App.Toasts.Error("This bill could not be loaded.", "Reprint"); return; }
            balances = _backend.ReceiptBalances(bill);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or SqliteException)
        {
            App.Toasts.Error(ex.Message, "Reprint");
            return;
        }
        var print = ReceiptPrint.ForSale(_printing, App.Toasts, bill, balances, isReprint: true, returns: _backend.Returns(bill));
        // The printout is started without being awaited, and the receipt dialog opens right after
        // it.
        print.OpenAsync();
        await ShowAsync<bool>(new ReceiptDialog(bill, balances, reprint: true, _settings, print));
    }

    /// <summary>Cancels the bill after asking; its stock comes back and the khata is reversed.</summary>
    [RelayCommand]
    public async Task Cancel(WholesaleBillRow? row)
    {
        // A row that hides Cancel ignores the command even if it is invoked.
        if (row is null || !row.ShowsCancel) return;
        if (!await App.Dialogs.ConfirmAsync("Cancel this bill?",
                $"Bill {row.Number} for {row.Party}: its stock comes back and the khata entry is reversed.",
                "Cancel bill", danger: true, cancelLabel: "Keep")) return;
        try
        {
            // When the backend returns false no toast appears, but the list still reloads.
            if (_backend.Cancel(User, row.Bill.Id)) App.Toasts.Success($"Bill {row.Number} cancelled.", "Wholesale");
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or SqliteException)
        {
            App.Toasts.Error(ex.Message, "Cancel bill");
            // A failed cancel leaves the list as it was, without reloading.
            return;
        }
        await LoadAsync();
    }
}

/// <summary>One wholesale bill in the list, its figures already written as text.</summary>
public sealed class WholesaleBillRow(Sale bill, bool showsCancel)
{
    public Sale Bill { get; } = bill;
    public string Number => Bill.InvoiceNumber;
    /// <summary>
    /// An empty or null customer name shows as a dash.
    /// </summary>
    public string Party => string.IsNullOrEmpty(Bill.CustomerName) ? "—" : Bill.CustomerName;
    /// <summary>
    /// Falls back to the raw stored SaleDate text when no parsed date is available.
    /// </summary>
    public string DateText => Bill.SaleDateValue is { } d ? Fmt.Date(d) : Bill.SaleDate;
    public string SaleType => Bill.SaleType;
    public string TotalText => Fmt.Money(Bill.Total);
    public string PaidText => Fmt.Money(Bill.PaidAmount);
    /// <summary>
    /// A zero or negative balance shows a dash; for example, a balance of -50 displays as "—".
    /// </summary>
    public string BalanceText => Bill.Balance > 0 ? Fmt.Money(Bill.Balance) : "—";
    public bool ShowsCancel { get; } = showsCancel;
}
