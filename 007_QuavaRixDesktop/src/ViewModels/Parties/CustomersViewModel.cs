using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Parties;
using QuavaRix.Printing.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>
/// Customers: the list with its tabs and filters, the customer form, the khata popup,
/// collection, deactivation and deletion.
/// </summary>
[Page("customers")]
public sealed partial class CustomersViewModel(AppServices app, KhataBackend backend, Printing.PrintServices printing)
    : KhataPage(app, backend)
{
    private readonly Printing.PrintServices btw = printing;

    public override bool ReloadsOnShopChange => true;

    public override string Title => "Customers";
    public override string Subtitle => "Manage customer accounts and balances";
    public override string Icon => "users";

    /// <summary>The two tabs: all customers or only those with a pending balance.</summary>
    [NotifyPropertyChangedFor(nameof(IsAllTab))]
    [ObservableProperty] private bool pendingOnly;
    public bool IsAllTab => !PendingOnly;

    /// <summary>Whether rows offer Delete — captured once at load, not per refilter.</summary>
    private bool _showsDelete;

    [ObservableProperty] private string search = string.Empty;
    [ObservableProperty] private string village = "All";
    [ObservableProperty] private IReadOnlyList<string> villages = ["All"];

    /// <summary>The filtered rows.</summary>
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CountText), nameof(TotalPendingText))]
    [ObservableProperty] private IReadOnlyList<CustomerRow> rows = [];

    [ObservableProperty] private CustomerRow? selected;

    public bool IsEmpty => IsLoaded && Rows.Count == 0;

    public string CountText => $"{Rows.Count} customers";

    public string TotalPendingText =>
        "Total Pending: " + Support.Fmt.Money(PartyLists.TotalBalance(Rows.Select(r => r.Customer)), null);

    public bool HasFilters => Search.Length > 0 || Village != "All";

    /// <summary>
    /// Changing the tab, search or village refilters the cached list at once, without reloading.
    /// </summary>
    partial void OnPendingOnlyChanged(bool value) => Refilter();

    partial void OnSearchChanged(string value) => Refilter();

    partial void OnVillageChanged(string value) => Refilter();

    protected override Task OnLoadAsync()
    {
        var user = App.Shell.User;
        return LoadDataAsync(() =>
        {
            var customers = Backend.Customers();
            var scores = Backend.Scores(customers.Select(c => c.Id).ToList());
            // The supplier the row is linked to, if any.
            var linked = customers.Any(c => c.LinkedSupplierId is not null)
                ? Backend.SuppliersById()
                : (IReadOnlyDictionary<long, Supplier>)new Dictionary<long, Supplier>();
            // Keeps only customers whose linked supplier was found and has a company name. A link
            // to a missing supplier gets no entry.
            var suppliers = customers
                .Where(c => c.LinkedSupplierId is { } sid && linked.ContainsKey(sid))
                .Select(c => (c.Id, linked.GetValueOrDefault(c.LinkedSupplierId!.Value)?.CompanyName))
                .Where(p => p.CompanyName is not null)
                .ToDictionary(p => p.Id, p => p.CompanyName!);
            // Delete rights are read once here for the user captured before the load, so a
            // refilter never rechecks them.
            return (customers, scores, suppliers, Backend.ShowsDelete(user));
        }, data =>
        {
            (_all, _scores, _suppliers, _showsDelete) = data;
            Villages = PartyLists.VillageOptions(_all);
            // A village that vanished after a reload would match nothing, so the filter falls back
            // to "All".
            if (!Villages.Contains(Village)) Village = "All";
            Refilter();
        }, MainSlot);
    }

    private IReadOnlyList<Customer> _all = [];
    private IReadOnlyDictionary<long, int> _scores = new Dictionary<long, int>();
    private IReadOnlyDictionary<long, string?> _suppliers = new Dictionary<long, string?>();

    /// <summary>
    /// Rebuilds the visible rows from the cached load, with no backend call. Customers with no
    /// score show 10, and those with no linked supplier show null.
    /// </summary>
    private void Refilter()
    {
        // Village can be null despite its initializer, since any binding can set it, so it is
        // treated as "All".
        Rows = PartyLists.FilterCustomers(_all, Search, Village ?? "All", PendingOnly)
            .Select(c => new CustomerRow(
                c,
                _scores.GetValueOrDefault(c.Id, 10),
                _suppliers.GetValueOrDefault(c.Id),
                _showsDelete))
            .ToList();
        // HasFilters has no change notification of its own, so it is raised after each refilter.
        OnPropertyChanged(nameof(HasFilters));
    }

    [RelayCommand]
    private void ShowAll() => PendingOnly = false;

    [RelayCommand]
    private void ShowPending() => PendingOnly = true;

    [RelayCommand]
    private void ClearFilters()
    {
        // Each of these assignments triggers its own refilter. Two passes are acceptable since
        // they work over cached data.
        Search = string.Empty;
        Village = "All";
    }

    /// <summary>Import Data &gt; Customers — the entry the customers page carries.</summary>
    [RelayCommand]
    public Task Import() =>
        App.Navigator.GoAsync("importExcel", new Dictionary<string, string> { ["entity"] = "customers" });

    [RelayCommand]
    public Task Add() => OpenFormAsync(null);

    /// <summary>The form opened on a chosen row's customer.</summary>
    [RelayCommand]
    public async Task Edit(CustomerRow? row)
    {
        if (row is not null) await OpenFormAsync(await ReadAsync(() => Backend.WithProfile(row.Customer)));
    }

    /// <summary>
    /// The customer form both buttons open: adds or updates the customer, then saves the
    /// photo and the cheque when they changed.
    /// </summary>
    private async Task OpenFormAsync(Customer? existing)
    {
        var dialog = new CustomerFormDialog(existing, d => d.Save(() =>
        {
            long customerId;
            if (d.Existing is { } current)
            {
                // The opening balance is passed back unchanged from the loaded customer, so an
                // edit never resets it.
                Backend.UpdateCustomer(User, current.Id, d.ToForm(), current.OpeningBalance);
                customerId = current.Id;
            }
            else customerId = Backend.AddCustomer(User, d.ToForm());
            // The photo and cheque are written only when the form flags a change. A new customer
            // gets them after AddCustomer has returned its id.
            if (d.ProfileChanged) Backend.SaveCustomerProfile(User, customerId, d.Photo, d.ToCheque());
        }));
        // The list reloads and the toast shows only when the dialog reports a successful save.
        // Cancelling changes nothing.
        if (await ShowAsync(dialog))
        {
            App.Toasts.Success(existing is null ? $"{dialog.Name.Trim()} added." : "Changes saved.",
                existing is null ? "Customer added" : "Customer saved");
            await LoadAsync();
        }
    }

    /// <summary>
    /// The row-click khata popup: this customer's ledger entries, with a way to print
    /// them as a PDF.
    /// </summary>
    [RelayCommand]
    public async Task Khata(CustomerRow? row)
    {
        if (row is null) return;
        var customer = await ReadAsync(() => Backend.WithProfile(row.Customer));
        // The ledger is read for the id of the reread customer, not the row's copy.
        var entries = await ReadAsync(() => Backend.CustomerKhata(customer.Id));
        await ShowAsync(new KhataPopupDialog(customer, entries, () => PrintKhataAsync(customer.Id)));
    }

    /// <summary>
    /// The customer's khata statement as a PDF, printed from the popup.
    /// </summary>
    public Task PrintKhataAsync(long customerId)
    {
        // When the guard refuses, the print is skipped and a completed task is returned.
        if (!Printing.PrintActions.Guard(App, "Print PDF")) return Task.CompletedTask;
        return Printing.PrintActions.PrintAsync(App, btw, d =>
        {
            // The statement is read again at print time, so a customer deleted while the popup is
            // open fails with this message.
            var statement = d.CustomerStatement(customerId) ?? throw new InvalidOperationException(
                "That customer no longer exists.");
            var shop = d.Shop();
            // The summary is left off the popup print.
            return StatementPdf.Customer(statement, withSummary: false, shop,
                DocumentLogo.Load(shop.LogoPath), d.Now);
        }, "Print PDF", Printing.PrintMessages.PdfExportFailed);
    }

    /// <summary>The Collect action on a row — rereads the customer, then opens the shared
    /// recovery form; the list reloads afterwards.</summary>
    [RelayCommand]
    public async Task Collect(CustomerRow? row)
    {
        if (row is null) return;
        // The customer is reread so the recovery form sees the current balance. If the customer is
        // gone, it falls back to the row's copy.
        var fresh = Backend.Customer(row.Customer.Id) ?? row.Customer;
        await CollectPaymentAsync(fresh, Domain.Recovery.RecoveryEntryPoint.CustomerMenu, btw, LoadAsync);
    }

    /// <summary>
    /// Deactivate — after a confirmation, hides the customer from the lists and pickers;
    /// their bills and khata stay.
    /// </summary>
    [RelayCommand]
    public async Task Deactivate(CustomerRow? row)
    {
        if (row is null) return;
        if (!await App.Dialogs.ConfirmAsync(
                "Deactivate this customer?",
                $"{row.Name} will be hidden from the lists and pickers. Their bills and khata stay as they are.",
                "Deactivate", danger: true, "Cancel")) return;
        if (Try(() => Backend.DeactivateCustomer(User, row.Customer.Id), "Not deactivated"))
        {
            App.Toasts.Success($"{row.Name} is no longer listed.", "Customer deactivated");
            await LoadAsync();
        }
    }

    /// <summary>
    /// Delete — a preview dialog with a typed confirmation; a refused preview shows as an
    /// error toast.
    /// </summary>
    [RelayCommand]
    public async Task Delete(CustomerRow? row)
    {
        if (row is null) return;
        Domain.Parties.Delete.PartyDeletePreview preview;
        // Only DomainException is turned into a toast here. Any other failure propagates to the
        // caller.
        try { preview = Backend.DeletePreview(User, "customer", row.Customer.Id); }
        catch (Core.DomainException ex)
        {
            App.Toasts.Error(ex.Message, "Something went wrong");
            return;
        }
        var dialog = new PartyDeleteDialog(preview,
            d => d.Save(() => Backend.Delete(User, "customer", row.Customer.Id, d.Typed)),
            Support.Fmt.CurrencySymbol);
        if (await ShowAsync(dialog))
        {
            App.Toasts.Success("Deleted. Stock from those bills is back in inventory.", "Done");
            await LoadAsync();
        }
    }
}
