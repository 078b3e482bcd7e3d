using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.ViewModels.Purchases;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Parties.Delete;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Settings;
using QuavaRix.Printing.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>
/// The supplier register with the money columns filled in.
/// Every row carries the balance read when the page loaded, so the list paints without a
/// query per row, and the Ledger dialog reads the statement fresh when the user opens it.
/// </summary>
[Page("suppliers")]
public sealed partial class SuppliersViewModel : DialogPageViewModel
{
    private readonly SuppliersBackend _backend;
    private readonly PrintServices _printing;

    /// <summary>
    /// Suppliers, settings and permissions all belong to a shop, so switching shop must reload the
    /// register.
    /// </summary>
    public override bool ReloadsOnShopChange => true;

    private IReadOnlyList<Supplier> _all = [];
    /// <summary>
    /// Empty settings until the first load finishes, so ApplyFilter can run before data arrives
    /// without a null check.
    /// </summary>
    private ShopSettings _settings = new(new Dictionary<string, string>());

    [ObservableProperty]
    private IReadOnlyList<SupplierRow> _rows = [];

    [ObservableProperty]
    private string _searchText = string.Empty;

    public SuppliersViewModel(AppServices app, SuppliersBackend backend, PrintServices printing)
        : base(app)
    {
        _backend = backend;
        _printing = printing;
        // IsEmpty depends on IsLoaded as well as Rows; without this the empty-state panel would
        // not appear when a load ends with no suppliers.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsLoaded))
            {
                OnPropertyChanged(nameof(IsEmpty));
            }
        };
    }

    public override string Title => "Suppliers";
    public override string Subtitle => "Manage your supplier accounts";
    public override string Icon => "truck";

    /// <summary>
    /// Requires IsLoaded so the empty-state message does not flash while the first read is still
    /// running.
    /// </summary>
    public bool IsEmpty => IsLoaded && Rows.Count == 0;
    public bool HasFilters => SearchText.Length > 0;

    public string CountText => $"{Rows.Count} supplier{(Rows.Count == 1 ? string.Empty : "s")}";

    partial void OnRowsChanged(IReadOnlyList<SupplierRow> value)
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(CountText));
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    protected override Task OnLoadAsync() =>
        LoadDataAsync(() => (_backend.Settings(), _backend.Suppliers()),
            data => { _settings = data.Item1; _all = data.Item2; ApplyFilter(); }, MainSlot);

    private void ApplyFilter()
    {
        // Permanent delete needs both the shop setting and the user permission; either one off
        // hides the button on every row.
        var canDelete = _settings.PermanentDeleteEnabled && App.Shell.Can("deleteParty");
        var canReceive = App.Shell.Can("collectRecovery");
        // Rows are rebuilt from the full cached list on every keystroke, with no backend query, so
        // search works on the data read at load time.
        Rows = PartyLists.FilterSuppliers(_all, SearchText)
                         .Select(s => new SupplierRow(s, canDelete, canReceive))
                         .ToList();
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    /// <summary>
    /// Hands off to the Suppliers sheet of the one Excel workbook.
    /// </summary>
    [RelayCommand]
    public Task Import() => App.Navigator.GoAsync("importExcel",
        new Dictionary<string, string?> { ["entity"] = "suppliers" });

    [RelayCommand]
    public Task Add() => OpenForm(null);

    [RelayCommand]
    public Task Edit(SupplierRow? row) => row is null ? Task.CompletedTask : OpenForm(row.Supplier);

    /// <summary>
    /// Add and Edit are the same dialog; the only difference is whether there is a row to fill in.
    /// </summary>
    private async Task OpenForm(Supplier? supplier)
    {
        // The callback runs inside the dialog; returning true closes it with success, and a throw
        // leaves the dialog to handle the error.
        var dialog = new SupplierFormDialog(supplier, (form, opening) =>
        {
            if (supplier is null)
            {
                _backend.Add(User!, form);
            }
            else
            {
                // Only an edit passes the opening balance; Add ignores the opening value the form
                // supplies.
                _backend.Update(User!, supplier.Id, form, opening);
            }
            return true;
        });
        if (await this.ShowAsync<bool>(dialog))
        {
            App.Toasts.Success(
                supplier is null ? $"{dialog.CompanyName.Trim()} added." : "Changes saved.",
                "Suppliers");
            // Reloads everything so balances and search results reflect the change instead of
            // patching one row.
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task Ledger(SupplierRow? row)
    {
        if (row is null)
        {
            return;
        }
        SupplierLedgerDialog dialog;
        try
        {
            // The statement is passed as a callback so the dialog reads it when opened, not from
            // the row's cached balance.
            dialog = new SupplierLedgerDialog(
                row.Company,
                () => _backend.Statement(row.Id),
                NoteIds,
                CancelNoteAsync,
                PrintLedgerAsync);
        }
        catch (InvalidOperationException ex)
        {
            App.Toasts.Error(ex.Message, "Something went wrong");
            return;
        }
        if (await this.ShowAsync<bool>(dialog))
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// The ids of this supplier's notes, for the dialog's Cancel button.
    /// Read fresh, because a note added since the statement was built must offer the button too.
    /// </summary>
    private IReadOnlySet<long> NoteIds(SupplierStatement statement) =>
        _backend.Notes(statement.Supplier.Id).Select(n => n.Id).ToHashSet();

    /// <summary>
    /// The supplier statement as a PDF document, with the supplier's items and the shop's logo.
    /// </summary>
    public Task PrintLedgerAsync(SupplierStatement statement)
    {
        if (!PrintActions.Guard(App, "Print PDF"))
        {
            return Task.CompletedTask;
        }
        return PrintActions.PrintAsync(App, _printing, reader =>
        {
            var shop = reader.Shop();
            return StatementPdf.Supplier(statement, reader.SupplierItems(statement.Supplier.Id), false, shop,
                DocumentLogo.Load(shop.LogoPath), reader.Now);
        }, "Print PDF", PrintMessages.PdfExportFailed);
    }

    /// <summary>
    /// Cancel a supplier note: the note is reversed on the ledger and the balance moves back.
    /// </summary>
    /// <param name="row">The ledger row. Only notes have a cancel button, so the id is always there.</param>
    private async Task<bool> CancelNoteAsync(LedgerRowItem row)
    {
        if (row.NoteId is not { } noteId)
        {
            return false;
        }
        // Any type other than "Credit Note" is treated as debit, which decides both the wording
        // and the toast.
        var kind = row.Type == "Credit Note" ? "credit" : "debit";
        if (!await App.Dialogs.ConfirmAsync(
                $"Cancel this {kind} note?",
                $"{row.Description}\n{row.AmountText}\n\nThe note is reversed: a “{row.Type} Cancelled” line is added to the ledger and the balance moves back. No cash moves.",
                "Cancel note", danger: true, cancelLabel: "Keep"))
        {
            return false;
        }
        try
        {
            // A false return means the backend declined without throwing; the dialog gets false
            // and no toast is shown.
            if (_backend.CancelNote(User!, noteId))
            {
                App.Toasts.Success(kind == "credit" ? "Credit note cancelled." : "Debit note cancelled.", "Suppliers");
                return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            App.Toasts.Error(ex.Message, "Something went wrong");
            return false;
        }
    }

    [RelayCommand]
    public async Task Pay(SupplierRow? row)
    {
        // Pay, Receive and Note re-read the supplier because the row's balance may be stale since
        // the page loaded.
        if (row is null || Fresh(row) is not { } supplier)
        {
            return;
        }
        var dialog = new SupplierPaymentDialog(
            supplier, Methods(),
            () => _backend.Now,
            (amount, description, paidOn, mode, account) => _backend.Pay(User!, supplier.Id, amount, description, paidOn, mode, account) is not null,
            q => App.Dialogs.ConfirmAsync(q.Title, q.Message, q.ConfirmLabel, false, q.CancelLabel));
        var paid = await this.ShowAsync<decimal>(dialog);
        // The dialog returns the amount paid; zero means it was cancelled or nothing was saved.
        if (paid > 0m)
        {
            App.Toasts.Success($"{Fmt.Money(paid)} paid to {supplier.CompanyName}.", "Payment saved");
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task Receive(SupplierRow? row)
    {
        if (row is null || Fresh(row) is not { } supplier)
        {
            return;
        }
        // Unlike Pay, the receipt dialog gets the current time once as a value rather than a
        // callback.
        var dialog = new SupplierReceiptDialog(supplier, Methods(), _backend.Now,
            (amount, note, date, mode, account) => _backend.Receive(User!, supplier.Id, amount, note, date, mode, account) is not null);
        var received = await this.ShowAsync<decimal>(dialog);
        if (received > 0m)
        {
            App.Toasts.Success($"{Fmt.Money(received)} received from {supplier.CompanyName}.", "Receipt saved");
            await LoadAsync();
        }
    }

    /// <summary>
    /// The Add Note dialog, both directions.
    /// A credit note is confirmed with a success toast, a debit note with a warning.
    /// </summary>
    [RelayCommand]
    public async Task Note(SupplierRow? row)
    {
        if (row is null || Fresh(row) is not { } supplier)
        {
            return;
        }
        var dialog = new SupplierNoteDialog(supplier, _backend.Now, _settings.CurrencySymbol,
            form => _backend.AddNote(User!, form) > 0);
        // A null form means the dialog closed without saving.
        if (await this.ShowAsync<SupplierNoteForm>(dialog) is { } form)
        {
            if (form.IsCredit)
            {
                App.Toasts.Success(SupplierNotes.SavedMessage(form.IsCredit), "Note saved");
            }
            else
            {
                App.Toasts.Warning(SupplierNotes.SavedMessage(form.IsCredit), "Note saved");
            }
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task Deactivate(SupplierRow? row)
    {
        if (row is null)
        {
            return;
        }
        if (!await App.Dialogs.ConfirmAsync(
                $"Deactivate {row.Company}?",
                $"{row.Company} will no longer be listed here or offered on new purchases. Their purchases and khata are kept. QuavaRix refuses while anything is owed either way, or while they are linked to a customer.",
                "Deactivate", danger: true, cancelLabel: "Cancel"))
        {
            return;
        }
        // The backend enforces the refusal rules the confirm text describes; RunAsync reports any
        // refusal, so success is toasted only when it passed.
        if (await RunAsync(() => Task.FromResult(_backend.Deactivate(User!, row.Id))))
        {
            App.Toasts.Success($"{row.Company} deactivated.", "Suppliers");
            await LoadAsync();
        }
    }

    /// <summary>
    /// Permanent supplier delete from the register.
    /// The preview drives the confirm dialog; the work happens only after the user confirms,
    /// and the backend checks the typed name before deleting.
    /// </summary>
    [RelayCommand]
    public async Task DeletePermanently(SupplierRow? row)
    {
        if (row is null)
        {
            return;
        }
        PartyDeletePreview preview;
        try
        {
            // The preview is read before any dialog opens; a domain refusal shows its own message,
            // anything else a generic one.
            preview = _backend.DeletePreview(User!, row.Id);
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException)
        {
            App.Toasts.Error(ex is DomainException ? ex.Message : "Could not read that record.",
                "Something went wrong");
            return;
        }
        var dialog = new PartyDeleteDialog(preview, _settings.CurrencySymbol,
            typed => _backend.Delete(User!, row.Id, typed) is not null);
        if (await this.ShowAsync<bool>(dialog))
        {
            App.Toasts.Success("Deleted. Stock from those bills is back in inventory.", "Done");
            await LoadAsync();
        }
    }

    /// <summary>
    /// A new picker is built per dialog so cheque and auto-post settings match the settings from
    /// the last load.
    /// </summary>
    private MethodPicker Methods() => new(
        _settings.ChequeEnabled,
        new AccountField(_settings.AutoPostToAccounts,
            _backend.Accounts, _backend.DefaultAccountFor, d => this.ShowAsync<BankAccount>(d)));

    /// <summary>
    /// The supplier as stored now, or the row's copy when the read finds none.
    /// </summary>
    private Supplier? Fresh(SupplierRow row)
    {
        try
        {
            // Falls back to the row's copy when the read returns null; only an
            // InvalidOperationException cancels the action.
            return _backend.Supplier(row.Id) ?? row.Supplier;
        }
        catch (InvalidOperationException ex)
        {
            App.Toasts.Error(ex.Message, "Something went wrong");
            return null;
        }
    }
}
