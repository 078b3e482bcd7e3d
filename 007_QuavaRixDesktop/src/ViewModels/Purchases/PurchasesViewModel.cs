/*
 * Lists supplier purchases and hosts the new-purchase form on one page. OnLoadAsync asks the
 * backend for purchases within the date range, keeps them in _all, and ApplyFilters narrows them
 * by search text and status into Rows. A change to Rows re-raises every figure derived from the
 * list. Date changes fetch again from the database, while search and status changes only filter
 * again in memory. A non-null Form switches the page from the list to the form. Row actions go
 * through a dialog, then the backend, then reload the list.
 */
using System.Windows.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Purchases;
using QuavaRix.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// Purchase Invoices: the list of supplier purchase invoices and the form
/// for entering a new one.
/// </summary>
[Page("purchases")]
public sealed partial class PurchasesViewModel : DialogPageViewModel
{
    /// The id of a product to add to a new purchase form on open,
    /// handed over from the Stock screen's low-stock prompt.
    public const string PrefillProductParam = "prefillProductId";

    /// How much of the prefilled product to enter. A missing or
    /// non-positive amount opens the form with a quantity of 1.
    public const string PrefillQtyParam = "prefillQuantity";

    private readonly PurchasesBackend _backend;
    /// <summary>
    /// Set before the prefill is tried, so the Stock screen's handoff opens the form at most once,
    /// even though OnLoadAsync runs again after every save and reload.
    /// </summary>
    private bool _prefillHandled;

    public PurchasesViewModel(AppServices app, PurchasesBackend backend) : base(app)
    {
        _backend = backend;
        // Only the "All" chip starts selected, which matches the default value of _statusFilter.
        Chips = PurchaseListFilter.Chips.Select(c => new StatusChip(c) { IsSelected = c == "All" }).ToList();
        // IsEmpty also reads IsLoaded, which the base class sets, so a change to IsLoaded has to
        // re-raise IsEmpty as well.
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsLoaded)) { OnPropertyChanged(nameof(IsEmpty)); } };
    }

    public override string Title    => "Purchases";
    public override string Subtitle => Form is not null ? "New Purchase Invoice" : "Manage supplier purchase invoices";
    public override string Icon     => "shopping-cart";

    /// <summary>
    /// While a form is open, ReservesKey reports every key as reserved, on top of the keys the base
    /// class reserves.
    /// </summary>
    public override bool ReservesKey(Key key, ModifierKeys modifiers) => base.ReservesKey(key, modifiers) || Form is not null;

    // ---- the filter chips ---------------------------------------------------

    /// The status filter chips.
    public IReadOnlyList<StatusChip> Chips { get; }

    [RelayCommand]
    private void SetStatus(StatusChip? chip)
    {
        // A null chip is ignored. Setting StatusFilter runs OnStatusFilterChanged, which reselects
        // the chips and filters the list again.
        if (chip is not null) { StatusFilter = chip.Label; }
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Each setter fires its own change hook only when the value actually changes. When both
        // dates were set, clearing them calls DatesChanged twice.
        SearchText = string.Empty;
        FromDate = null;
        ToDate = null;
    }

    private void DatesChanged()
    {
        OnPropertyChanged(nameof(HasDateFilter));
        // Dates are applied in the backend query, so a change needs a fresh fetch. Before the
        // first load nothing is fetched here, because OnLoadAsync reads both dates itself.
        if (IsLoaded) { _ = LoadAsync(); }
    }

    private void ApplyFilters()
    {
        // The time and the delete permission are read once, so every row shares the same fallback
        // date and the same CanDelete.
        var now = SafeNow();
        var canDelete = CanDelete;
        Rows = PurchaseQueries.Filter(_all, SearchText, StatusFilter)
            .Select(p => new PurchaseRow(p, now, canDelete))
            .ToList();
    }

    // ---- the list ---------------------------------------------------------

    private IReadOnlyList<Domain.Purchases.Purchase> _all = Array.Empty<Domain.Purchases.Purchase>();

    /// <summary>
    /// Holds the filtered rows. It is replaced as a whole, never edited in place, so OnRowsChanged
    /// fires on each filter.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<PurchaseRow> _rows = Array.Empty<PurchaseRow>();
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _statusFilter = "All";
    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFormOpen), nameof(IsListShown))]
    private PurchaseFormViewModel? _form;

    public bool IsFormOpen => Form is not null;
    public bool IsListShown => Form is null;

    public bool CanDelete => App.Shell.Can("deletePurchase");

    protected override async Task OnLoadAsync()
    {
        // TO is inclusive, so it reaches to the end of that day.
        var from = FromDate is { } f ? f.Date : (DateTime?)null;
        // The end bound is widened to the day's last tick. A ToDate of any day at noon becomes
        // 23:59:59.9999999 of that day, and a purchase made that evening is still included.
        var to   = ToDate is { } t ? t.Date.AddDays(1).AddTicks(-1) : (DateTime?)null;

        // When LoadDataAsync reports failure, the prefill is skipped and the flag stays unset, so
        // a later successful load can still handle it.
        if (!await LoadDataAsync(() => _backend.Purchases(from, to), all =>
        {
            _all = all;
            ApplyFilters();
        }, MainSlot))
        {
            return; // the store could not load the page
        }

        if (!_prefillHandled)
        {
            _prefillHandled = true;
            // The id is parsed as an invariant integer. A missing or unparsable id, or an id with
            // no matching product, skips the prefill without any message.
            if (long.TryParse(Param(PrefillProductParam), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var productId)
                && _backend.Product(productId) is { } product)
            {
                // Whatever amount ParseAmount returns, OpenForm turns a non-positive one into 1.
                var qty = PurchaseFormRules.ParseAmount(Param(PrefillQtyParam));
                OpenForm(product, qty);
            }
        }
    }

    /// <summary>
    /// Stats is computed from the filtered Rows, not from _all, so every total follows the current
    /// search and status. It is recomputed each time it is read.
    /// </summary>
    public PurchaseListStats Stats => PurchaseQueries.Stats(Rows.Select(r => r.Purchase).ToList());
    public string RecordsText => $"{Stats.Records} Records";
    public string TotalText => $"{Fmt.CurrencySymbol} {Fmt.ShortAmount(Stats.Total)} Total";
    public bool ShowsPending => Stats.Pending > 0m;
    public string PendingText => $"{Fmt.CurrencySymbol} {Fmt.ShortAmount(Stats.Pending)} Pending";
    public bool ShowsBooked => Stats.AdvanceBooked > 0;
    public string BookedText => $"{Stats.AdvanceBooked} Advance Booked";

    public bool IsEmpty => IsLoaded && Rows.Count == 0;
    public string EmptyMessage => PurchaseQueries.EmptyMessage(StatusFilter);
    public bool HasDateFilter => FromDate is not null || ToDate is not null;
    public bool HasFilters => SearchText.Length > 0 || HasDateFilter;
    /// <summary>
    /// Rows is the one trigger for every summary and empty-state property listed below.
    /// </summary>
    partial void OnRowsChanged(IReadOnlyList<PurchaseRow> value)
    {
        foreach (var p in new[] { nameof(Stats), nameof(RecordsText), nameof(TotalText), nameof(ShowsPending), nameof(PendingText),
                                  nameof(ShowsBooked), nameof(BookedText), nameof(IsEmpty), nameof(EmptyMessage), nameof(HasFilters) })
        { OnPropertyChanged(p); }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilters();
    partial void OnStatusFilterChanged(string value)
    {
        // Keeps the chip highlight in step even when StatusFilter is set by code rather than by a
        // click.
        foreach (var c in Chips) { c.IsSelected = c.Label == value; }
        ApplyFilters();
    }
    partial void OnFromDateChanged(DateTime? value) => DatesChanged();
    partial void OnToDateChanged(DateTime? value) => DatesChanged();

    // ---- New Purchase -----------------------------------------------------

    [RelayCommand]
    public void NewPurchase() => OpenForm(null, 1m);

    /// Opens a new purchase form. A <paramref name="prefill"/> product
    /// arrives from the Stock screen's low-stock handoff; a non-positive
    /// <paramref name="qty"/> becomes 1.
    private void OpenForm(Product? prefill, decimal qty)
    {
        // Only one form can be open at a time. A second New Purchase, or a prefill while a form is
        // open, is ignored.
        if (Form is not null) { return; }
        try
        {
            // The user is passed as a delegate so the form reads whoever is signed in when it
            // needs it. Reading Settings throws InvalidOperationException when the database is not
            // open, and that is caught below.
            Form = new PurchaseFormViewModel(_backend, App, this, () => User,
                _backend.Settings(), prefill, qty <= 0m ? 1m : qty);
            OnPropertyChanged(nameof(Subtitle));
        }
        catch (InvalidOperationException e)
        {
            App.Toasts.Error(e.Message, "Could not open the form");
        }
    }

    [RelayCommand]
    public async Task SaveForm()
    {
        // A null result means nothing was saved, so the form stays open with its input kept.
        var saved = Form?.Save();
        if (saved is null) { return; }
        CloseForm();
        // An "Ordered" status means an advance booking, whose stock arrives only at delivery
        // confirmation.
        App.Toasts.Success(saved.Status == "Ordered"
            ? $"Advance booking {saved.InvoiceNumber} saved. Stock comes in when you confirm delivery."
            : $"Purchase {saved.InvoiceNumber} saved.", "Purchases");
        await LoadAsync();
    }

    [RelayCommand]
    public async Task CancelForm()
    {
        if (Form is null) { return; }
        // A form that has not been touched closes without asking.
        if (Form.IsDirty && !await App.Dialogs.ConfirmAsync("Discard this purchase?",
                "What you entered on this purchase will be lost. Nothing has been saved.",
                "Discard", danger: true, cancelLabel: "Keep editing"))
        {
            return;
        }
        CloseForm();
    }

    private void CloseForm()
    {
        Form = null;
        OnPropertyChanged(nameof(Subtitle));
    }

    public override bool HasUnsavedWork => Form?.IsDirty == true;

    public override async Task<bool> CanLeaveAsync()
    {
        if (Form is not { IsDirty: true }) { return true; }
        return await App.Dialogs.ConfirmAsync("Leave this purchase?",
            "The purchase you are entering has not been saved. Leaving throws it away.",
            "Leave", danger: true, cancelLabel: "Stay");
    }

    // ---- full-purchase actions -----------------------------------------

    [RelayCommand]
    public async Task View(PurchaseRow? row)
    {
        // Fetches the full purchase by id instead of using the row's copy. If that fails, Load has
        // already shown an error.
        if (row is not { } r || Load(r.Id) is not { } full) { return; }

        // The dialog's result picks the follow-up action. Any other result just closes the dialog.
        switch (await ShowAsync(new PurchaseDetailDialog(full, SafeNow())))
        {
            case DetailAction.ConfirmDelivery: await DeliverPurchase(full); break;
            case DetailAction.ReturnItems: await ReturnPurchase(full); break;
        }
    }

    [RelayCommand]
    public Task Deliver(PurchaseRow? row)
    {
        // Unlike View and Return, this uses the row's purchase as it is, without fetching it
        // again.
        return row is null ? Task.CompletedTask : DeliverPurchase(row.Purchase);
    }

    private async Task DeliverPurchase(Domain.Purchases.Purchase purchase)
    {
        if (!await ShowAsync(new ConfirmDeliveryDialog(purchase))) { return; }

        try
        {
            _backend.ConfirmDelivery(User, purchase.Id);
        }
        catch (Exception e) when (e is DomainException or InvalidOperationException or SqliteException)
        {
            App.Toasts.Error("Delivery could not be confirmed: " + e.Message, "Something went wrong");
            return;
        }

        App.Toasts.Success("Delivery confirmed — stock updated", "Done");
        await LoadAsync();
    }

    [RelayCommand]
    public async Task Return(PurchaseRow? row)
    {
        if (row is not { } r || Load(r.Id) is not { } full) { return; }
        await ReturnPurchase(full);
    }

    private async Task ReturnPurchase(Domain.Purchases.Purchase purchase)
    {
        IReadOnlyList<ReturnableLine> lines;
        try { lines = _backend.Returnable(purchase.Id); }
        catch (InvalidOperationException e) { App.Toasts.Error(e.Message, "Something went wrong"); return; }

        if (lines is null) { return; }

        // The dialog returns the id of the recorded return. A value greater than zero means a
        // return was saved.
        var returnId = await ShowAsync(new PurchaseReturnDialog(purchase, lines,
            (quantities, reason) => _backend.RecordReturn(User, purchase.Id, quantities, reason)));

        if (returnId > 0)
        {
            App.Toasts.Success("Return processed — stock and supplier balance updated", "Done");
            await LoadAsync();
        }
    }

    // ---- Returns history -------------------------------------------------

    /// The returns already made against this purchase, with a way to
    /// cancel one; the list reloads when the history reports a change.
    [RelayCommand]
    public async Task ViewReturns(PurchaseRow? row)
    {
        if (row is not { } r) { return; }
        ReturnsListDialog dialog;
        try
        {
            // The dialog is given a loader and a cancel callback, so it can refresh its own list
            // after a cancellation. Its result tells this page whether to reload.
            dialog = new ReturnsListDialog(r.Purchase,
                () => _backend.Returns(r.Id),
                CancelReturnAsync);
        }
        catch (InvalidOperationException e) { App.Toasts.Error(e.Message, "Something went wrong"); return; }

        if (await ShowAsync(dialog)) { await LoadAsync(); }
    }

    /// Cancels a return from the history, asking first.
    private async Task<bool> CancelReturnAsync(Domain.Purchases.PurchaseReturn ret)
    {
        if (!await App.Dialogs.ConfirmAsync("Cancel this return?",
                $"Return: {ret.ReturnNumber}\nValue: {Fmt.Money(ret.Total)}\n\n" +
                "The stock is added back, and the supplier payable is restored.",
                "Cancel Return", danger: true, cancelLabel: "Keep"))
        { return false; }

        // The backend's result goes back to the history dialog. It is false when an error was
        // shown.
        try { return _backend.CancelReturn(User, ret.Id); }
        catch (Exception e) when (e is DomainException or InvalidOperationException or SqliteException)
        { App.Toasts.Error(e.Message, "Something went wrong"); return false; }
    }

    [RelayCommand]
    public async Task Delete(PurchaseRow? row)
    {
        if (row is null) { return; }
        // Permission is checked again when clicked, besides the CanDelete flag fixed into each row
        // when it was built.
        if (!App.Shell.Can("deletePurchase"))
        {
            App.Toasts.Error(Permissions.DenialReason(AppAction.DeletePurchase), "Not allowed");
            return;
        }
        if (!await ShowAsync(new DeletePurchaseDialog(row.Purchase))) { return; }

        // The list reloads and success is shown only when RunAsync reports success.
        if (await RunAsync(() => Task.FromResult(_backend.Delete(User, row.Id))))
        {
            App.Toasts.Success("Purchase deleted", "Done");
            await LoadAsync();
        }
    }

    /// <summary>
    /// Shows the error and returns null, which makes callers stop quietly.
    /// </summary>
    private Domain.Purchases.Purchase? Load(long id)
    {
        try { return _backend.Purchase(id); }
        catch (InvalidOperationException e) { App.Toasts.Error(e.Message, "Something went wrong"); return null; }
    }

    /// <summary>
    /// Falls back to the system's local time when the database is not open, so rows and the detail
    /// dialog can still format a date.
    /// </summary>
    private DateTime SafeNow()
    {
        try { return _backend.Now; }
        catch (InvalidOperationException) { return DateTime.Now; }
    }
}
