/*
 * Drives the wholesale billing screen. It keeps one open bill in a WholesaleTill, turns keys,
 * searches, line edits and tender choices into calls on that till, then reads the till back into
 * properties for the view. Every change to the bill ends in AfterCartChange. That method may
 * re-read the default bank account, then runs Refresh, which syncs the Lines rows to the cart
 * items and raises a change for every property. Checkout calls the backend's Complete in a loop,
 * answering advance and cheque questions through dialogs and calling again with the answers, until
 * the bill is saved or refused. The till outlives leaving the screen, and removing a line or
 * clearing the bill keeps the earlier state so a toast can take it back within UndoMs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.ViewModels.Returns;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Desktop.ViewModels.SaleHistory;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;
using QuavaRix.Domain.Wholesale;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// The wholesale till. Wholesale is a till of its own: it shares the catalog, stock and the
/// books with POS Billing, but is walked at a different rate, sold on terms, and tells the
/// cashier what each shop owes — what it now owes on this bill.
/// </summary>
/// <remarks>
/// One bill is open while this screen is free to drive — held in <see cref="Till"/>. Leaving
/// the screen without finishing asks first and says the bill is lost.
/// </remarks>
[Page("wholesale")]
public sealed partial class WholesaleBillingViewModel : DialogPageViewModel
{
    /// <summary>How long Delete and Esc's clear can be taken back.</summary>
    public const double UndoMs = 8000;

    /// <summary>
    /// Source of settings, products, stock batches, shops, suppliers, accounts and the checkout
    /// itself; IsOpen guards the reads that may run before it is ready.
    /// </summary>
    private readonly WholesaleBackend _backend;
    /// <summary>
    /// Only its State and Pending are read, for SyncNote; the constructor subscribes to its
    /// changes.
    /// </summary>
    private readonly ISyncStatus _sync;
    /// <summary>
    /// Used only once a bill is saved, to build the ReceiptPrint handed to the receipt dialog.
    /// </summary>
    private readonly PrintServices _printing;

    /// <summary>The till — the shared object wearing the wholesale window.</summary>
    public WholesaleTill Till { get; private set; } = new();
    /// <summary>The basket. Lives on <see cref="Till"/>.</summary>
    private CartState Cart => Till.Cart.State;

    /// <summary>
    /// The rows the view binds to; Refresh rebuilds them from Cart.Items through TillRows.Sync,
    /// with a key selector, a loader for existing rows and a factory for new ones.
    /// </summary>
    public ObservableCollection<WholesaleLineViewModel> Lines { get; } = new();

    /// <summary>
    /// Starts empty so Methods, PaymentNote and ShowsAccount can be read before OnLoadAsync loads
    /// the shop's real settings.
    /// </summary>
    private ShopSettings _settings = new(new Dictionary<string, string>());
    /// <summary>
    /// The tax_percent value last handed to a till: OnLoadAsync compares against it to spot a
    /// changed setting, and ClearBill opens its fresh till with it.
    /// </summary>
    private string? _taxSetting;
    /// <summary>
    /// _opened turns true once the first load has opened a till; _left is set on leaving, so the
    /// next load resumes the till rather than only checking the tax.
    /// </summary>
    private bool _opened, _left;
    /// <summary>
    /// Index of the highlighted search result, -1 for none; HighlightedResult treats any index
    /// outside Results as none.
    /// </summary>
    private int _resultIndex = -1;
    /// <summary>
    /// Cached payment chips, rebuilt by Methods only when the offered list changes, so the view
    /// keeps the same chip objects between reads.
    /// </summary>
    private IReadOnlyList<MethodChip> _methods = [];

    /// <summary>The till Esc's clear replaced, held so the clear can be taken back.</summary>
    private WholesaleTill? _undoTill;

    /// <summary>
    /// Changes mark exactly one row as selected through OnSelectedLineChanged; Refresh moves it
    /// when its row disappears.
    /// </summary>
    [ObservableProperty] private WholesaleLineViewModel? _selectedLine;
    [ObservableProperty] private bool _isProcessing;
    /// <summary>
    /// The message from the last failed Complete; adding a product, switching sale type, choosing a
    /// party or loading the screen clears it.
    /// </summary>
    [ObservableProperty] private string? _refusal;

    public WholesaleBillingViewModel(AppServices app, WholesaleBackend backend, ISyncStatus sync, PrintServices printing)
        : base(app)
    {
        _backend = backend;
        _sync = sync;
        _printing = printing;
        // Any property change on the sync status re-raises SyncNote, so the note follows the sync
        // state without the screen polling it.
        _sync.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SyncNote));
    }

    /// <summary>Some other part of the screen should take the keyboard.</summary>
    public event EventHandler<PosFocusTarget>? FocusRequested;

    public override string Title => "Wholesale Billing";
    public override string Subtitle => "Trade rates — F2 scan · F3 bill to · F4 discount · F12 complete · Esc clear · F1 all keys";
    public override string Icon => "building-2";
    public override bool FullBleed => true;
    public override bool PrefersCompactSidebar => true;

    /// <summary>Kept alive so the open bill survives leaving the screen.</summary>
    public override bool KeepAlive => true;

    /// <summary>F5 without modifiers belongs to this screen.</summary>
    public override bool ReservesKey(Key key, ModifierKeys modifiers) =>
        key == Key.F5 && modifiers == ModifierKeys.None;

    /// <summary>
    /// Throws when no one is signed in; OnLoadAsync touches it first so the screen will not load
    /// signed out, and CompleteAsync passes it to the backend.
    /// </summary>
    private SignedInUser User => App.Shell.User ?? throw new InvalidOperationException("Sign in to use the wholesale till.");

    public string Symbol => Fmt.CurrencySymbol;
    /// <summary>
    /// One permission gates the bill discount, typed line prices and line discounts; DiscountDenial
    /// is the text shown when it is missing.
    /// </summary>
    public bool CanGiveDiscount => App.Shell.Can("giveDiscount");
    public string DiscountDenial => Permissions.DenialReason(AppAction.GiveDiscount);

    public bool IsCartEmpty => Cart.IsEmpty;
    public override bool HasUnsavedWork => !Cart.IsEmpty;
    /// <summary>
    /// Counts items, not lines, so a single line with several units reads as several items.
    /// </summary>
    public string ItemCountText => Cart.ItemCount == 1 ? "1 item" : $"{Cart.ItemCount} items";

    /// <summary>Whether the bill has a shop or supplier to go to.</summary>
    public bool HasParty => Till.Party is not null;

    public string? PartyTitle => Till.PartyTitle;
    public string? PartyBalanceLine => Till.PartyBalanceLine;

    /// <summary>"Supplier" for a supplier's bill, "Shop" for a shop. Null with no one chosen.</summary>
    public string? PartyKind => Till.Party is null ? null
        : Till.Party.IsSupplier ? "Supplier · selling back to the company"
        : "Shop";

    /// <summary>
    /// A supplier gets the truck icon; a shop, and a bill with no party at all, get the store icon.
    /// </summary>
    public string PartyIcon => Till.Party is { IsSupplier: true } ? "truck" : "store";

    /// <summary>
    /// With a party the tone is warning for a high-risk shop, otherwise brand; without one it is
    /// neutral on an empty bill and danger once lines exist with nobody to bill.
    /// </summary>
    public string PartyTone => Till.Party is not null
        ? (Till.ShowsHighRiskBanner ? "warning" : "brand")
        : Cart.IsEmpty ? "neutral" : "danger";

    public bool ShowsHighRiskBanner => Till.ShowsHighRiskBanner;
    public string HighRiskBanner => "This shop is near or over its credit limit.";

    /// <summary>The sale type: Credit, Partial or Cash.</summary>
    public string SaleType => Till.SaleType;
    /// <summary>
    /// Exact string comparisons; "Credit", "Partial" and "Cash" are the only types
    /// SwitchSaleTypeAsync passes on.
    /// </summary>
    public bool IsCredit => Till.SaleType == "Credit";
    public bool IsPartial => Till.SaleType == "Partial";
    public bool IsCash => Till.SaleType == "Cash";

    /// <summary>
    /// The backend's clock once it is open, else the PC clock; it sets the date text and the
    /// back-date picker's range.
    /// </summary>
    public DateTime Now => _backend.IsOpen ? _backend.Now : DateTime.Now;
    public string TodayText => $"Today  ·  {Fmt.Date(Now)}";

    /// <summary>The bill is dated on an earlier day.</summary>
    public bool IsBackDated => Cart.BackDate is not null;
    /// <summary>
    /// Empty when the bill is dated today, so the view shows no old-sale line.
    /// </summary>
    public string BackDateText => Cart.BackDate is { } back ? $"Old sale — {Fmt.Date(back)}" : string.Empty;
    /// <summary>How far back the picker reaches: five years.</summary>
    public DateTime BackDateFirst => new DateTime(Now.Year - 5, 1, 1);
    /// <summary>
    /// The picker stops at today and starts on January 1 five calendar years back, so a Now in June
    /// reaches back four and a half years plus the rest of that first year.
    /// </summary>
    public DateTime BackDateLast => Now.Date;

    public DateTime? BackDate
    {
        get => Cart.BackDate?.Date;
        set
        {
            // Clears earlier errors, then turns the picked day into a DateOnly, or null for today;
            // a day the till refuses becomes a "saleDate" error, and AfterCartChange runs either
            // way so the view shows what the till kept.
            try { Errors.Clear(); Till.PickBackDate(value is { } d ? DateOnly.FromDateTime(d) : null, Now); }
            catch (DomainException domain) { Errors.Set("saleDate", domain.Message); }
            AfterCartChange();
        }
    }

    /// <summary>The discount total, F4 — gone, not disabled, for a cashier who cannot give one.</summary>
    public bool ShowsDiscount => WholesaleTill.ShowsDiscount(CanGiveDiscount);

    public string DiscountText
    {
        get => Till.DiscountText;
        // The permission is passed along and the till decides what typed text means without it;
        // the view then re-reads the total.
        set { Till.TypeDiscount(value, CanGiveDiscount); AfterCartChange(); }
    }

    public bool DiscountIsPercent
    {
        get => Till.DiscountIsPercent;
        set { Till.SetDiscountMode(value, CanGiveDiscount); AfterCartChange(); }
    }

    public string? DiscountPreview => Till.DiscountPreview;

    public bool ShowsPaid => Till.ShowsPaid;

    /// <summary>
    /// Adds the F10 shortcut to the till's own label for the paid box.
    /// </summary>
    public string PaidLabel => $"{Till.PaidLabel}  ·  F10";

    public string PaidText
    {
        get => Till.PaidText;
        set
        {
            Till.TypePaid(value);
            AfterCartChange();
        }
    }

    public bool ShowsPaymentMethod => Till.ShowsPaymentMethod;

    public IReadOnlyList<MethodChip> Methods
    {
        get
        {
            // The offered methods depend on whether cheques are enabled in the settings.
            IReadOnlyList<string> offered = PaymentMethods.Offered(_settings.ChequeEnabled);
            // Rebuilt only when the sequence of method names differs; each chip's index is its
            // place in the list, which PickMethod1 to PickMethod6 rely on.
            if (!_methods.Select(m => m.Method).SequenceEqual(offered))
            {
                _methods = offered.Select((m, i) => new MethodChip(m, i)).ToList();
            }
            // Selection is reset on every read so exactly the chip matching the cart's payment
            // mode is marked.
            foreach (MethodChip chip in _methods) chip.IsSelected = chip.Method == Cart.PaymentMode;
            return _methods;
        }
    }

    public string PaymentMode => Cart.PaymentMode;

    /// <summary>
    /// The cheque note needs both the Cheque mode and cheques enabled; banked methods get the
    /// drawer note; cash and anything else get none.
    /// </summary>
    public string? PaymentNote => Cart.PaymentMode == "Cheque" && _settings.ChequeEnabled
        ? "The khata does not move until this cheque clears. You will be asked for its number next, and it goes into the Cheque Register."
        : PaymentMethods.IsBanked(Cart.PaymentMode)
            ? "This money will not be counted in the cash drawer at day close, because it did not go into it."
            : null;

    public bool ShowsAccount
    {
        get
        {
            // A bill that shows no payment method, such as a credit bill, never asks for an
            // account.
            if (!ShowsPaymentMethod) return false;
            return AccountPosting.AsksForAccount(Cart.PaymentMode, _settings.AutoPostToAccounts, _settings.ChequeEnabled);
        }
    }

    public string? AccountText
    {
        get
        {
            // Null when no account is picked, or when SafeAccount cannot read it.
            if (Cart.AccountId is not { } id) return null;
            BankAccount? account = SafeAccount(id);
            return account is null ? null : $"→ {account.BankName} — {account.AccountTitle}";
        }
    }

    /// <summary>
    /// True when an account is asked for but none is set, so the view can flag it.
    /// </summary>
    public bool AccountMissing => ShowsAccount && Cart.AccountId is null;

    /// <summary>Received by shows for credit and partial bills.</summary>
    public bool ShowsReceivedBy => Till.ShowsReceivedBy;

    public string ReceivedByText
    {
        get => Till.ReceivedByText;
        set
        {
            Till.TypeReceivedBy(value);
            // Raises only its own change instead of running AfterCartChange, since the received-by
            // name touches no total.
            OnPropertyChanged(nameof(ReceivedByText));
        }
    }

    public string SubtotalText => Fmt.Money(Cart.Subtotal);

    public bool HasBillDiscount => Cart.Discount > 0;
    public string BillDiscountText => $"−{Fmt.Money(Cart.Discount)}";

    public bool HasTax => Cart.Tax > 0;
    /// <summary>
    /// The rate goes through Fmt.Qty; TaxText shows the tax money on the bill.
    /// </summary>
    public string TaxLabel => $"Tax ({Fmt.Qty(Cart.Tax)}%)";
    public string TaxText => Fmt.Money(Cart.TotalTax);

    /// <summary>The total the books keep, and the khata moves by.</summary>
    public string GrandTotalText => Fmt.Money(Cart.GrandTotal);

    public bool ShowsBalance => Till.ShowsBalance;

    public string BalanceText => Fmt.Money(Till.Balance);

    /// <summary>What the shop owes once this is saved.</summary>
    public string KhataAfterText => Till.KhataAfter is { } after ? Fmt.Money(after) : string.Empty;

    /// <summary>
    /// Checked in order: processing wins, then an empty bill, then a missing party; only a complete
    /// bill shows the total, as in the label followed by the grand total.
    /// </summary>
    public string CompleteLabel => IsProcessing
        ? WholesaleTill.CompleteLabel(processing: true)
        : Cart.IsEmpty ? "Add products to bill"
        : Till.Party is null ? "Select shop or supplier (F3)"
        : $"{WholesaleTill.CompleteLabel(processing: false)} — {Fmt.Money(Cart.GrandTotal)}";

    /// <summary>
    /// The till decides, given whether a save is already running.
    /// </summary>
    public bool CanComplete => Till.CanComplete(IsProcessing);

    /// <summary>True while the only reason Complete is off is that no shop or supplier is chosen.</summary>
    public bool CompleteNeedsParty => Till.Party is null && !Cart.IsEmpty;

    public IReadOnlyList<PosHint> Hints
    {
        get
        {
            // Four sets of hints: an empty bill shows the keys that start a bill, a bill with no
            // party or no discount permission offers F3 where F4 would be, and otherwise F4 leads.
            if (Cart.IsEmpty) return [new("F2", "Scan"), new("F3", "Bill to"), new("Ctrl+N", "New shop"), new("F1", "All keys")];
            if (Till.Party is null) return [new("F3", "Bill to"), new("F10", "Paid"), new("F12", "Complete"), new("Esc", "Clear")];
            if (!CanGiveDiscount) return [new("F3", "Bill to"), new("F10", "Paid"), new("F12", "Complete"), new("Esc", "Clear")];
            return [new("F4", "Discount"), new("F10", "Paid"), new("F12", "Complete"), new("Esc", "Clear")];
        }
    }

    /// <summary>
    /// Pending goes through N0, so 1234 waiting changes read as "1,234" in a culture using commas;
    /// states not listed get the plain note.
    /// </summary>
    public string SyncNote => _sync.State switch
    {
        SyncState.Offline => $"Offline · saved on this PC · {_sync.Pending:N0} to sync",
        SyncState.Failed => "Saved on this PC — some changes could not sync",
        SyncState.Synced or SyncState.Syncing => "Saved on this PC and synced",
        _ => "Bills are saved on this PC",
    };

    /// <summary>
    /// Raised along with SelectedLine by the OnPropertyChanged override at the end of the class.
    /// </summary>
    public bool HasSelectedLine => SelectedLine is not null;

    protected override Task OnLoadAsync()
    {
        // Touching User throws before anything loads when no one is signed in.
        _ = User;
        // A database error reading settings is rethrown as InvalidOperationException, keeping its
        // message and inner exception.
        try { _settings = _backend.Settings(); }
        catch (SqliteException ex) { throw new InvalidOperationException(ex.Message, ex); }

        // Read on every load, so a tax rate changed on another screen is noticed here.
        string? tax = _settings.Get("tax_percent", "");

        // First load: a new till is opened with the current tax rate.
        if (!_opened)
        {
            _taxSetting = tax;
            Till = new WholesaleTill();
            Till.Open(tax);
            _opened = true;
        }
        else if (_left)
        {
            // Back after leaving: the kept till is resumed and given the current rate.
            _taxSetting = tax;
            Till.ReturnToScreen(tax);
        }
        else if (tax != _taxSetting)
        {
            // Same visit, rate changed: the open bill takes the new rate; with the same rate and
            // no leaving the till is left alone.
            _taxSetting = tax;
            Till.ApplyTaxSetting(tax);
        }

        // Reset on every load: the screen counts as present again, the old refusal is dropped and
        // the view re-reads the bill.
        _left = false;
        Refusal = null;
        AfterCartChange();
        RequestFocus(PosFocusTarget.Search);
        return Task.CompletedTask;
    }

    public override void OnLeave()
    {
        // Typed values still in the row editors reach the cart before the screen goes, so the kept
        // bill holds them.
        CommitEdits();
        // Copies _opened so leaving before the first load has opened a till does not count as a
        // return.
        _left = _opened;
        ResultsOpen = false;
        base.OnLeave();
    }

    /// <summary>After a change to the bill: the detail displays, then the rows.</summary>
    private void AfterCartChange()
    {
        if (Till.ShowsPaymentMethod && _backend.IsOpen)
        {
            // A read from SQLite — the account a payment goes to is part of the settings, and
            // may have been fixed since this screen opened. Only when the method shows: this runs
            // on every keystroke, and a credit bill has no account to fix.
            try { Till.ReportPaymentFieldAccount(_backend.DefaultAccountFor(Cart.PaymentMode)); }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Reading the default account", ex); }
        }
        // Runs after the optional account read, so the rows and every property see the account
        // too.
        Refresh();
    }

    public void Refresh()
    {
        // Brings Lines in line with the cart's items, reusing rows where the key selector matches.
        TillRows.Sync(Lines, Cart.Items, l => l.Key, (l, line) => l.Load(line), line => new WholesaleLineViewModel(this, line));

        // A selected row that no longer exists gives way to the last row, or to none when the bill
        // is empty.
        if (SelectedLine != null && !Lines.Contains(SelectedLine)) SelectedLine = Lines.LastOrDefault();
        foreach (WholesaleLineViewModel line in Lines) line.IsSelected = ReferenceEquals(line, SelectedLine);
        // An empty property name tells bindings that every property changed, so all the computed
        // properties above are read again.
        OnPropertyChanged(string.Empty);
    }

    public void CommitEdits()
    {
        // Walks a copy, since a commit can go through AfterCartChange and re-sync Lines while the
        // loop runs.
        foreach (WholesaleLineViewModel line in Lines.ToList()) line.CommitAll();
    }

    private void RequestFocus(PosFocusTarget target) => FocusRequested?.Invoke(this, target);

    partial void OnSelectedLineChanged(WholesaleLineViewModel? value)
    {
        foreach (WholesaleLineViewModel line in Lines) line.IsSelected = ReferenceEquals(line, value);
    }

    /// <summary>
    /// CompleteLabel and CanComplete both read IsProcessing, so they are raised whenever it flips.
    /// </summary>
    partial void OnIsProcessingChanged(bool value)
    {
        OnPropertyChanged(nameof(CompleteLabel));
        OnPropertyChanged(nameof(CanComplete));
    }

    // ---- Search ---------------------------------------------------------

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _resultsOpen;
    [ObservableProperty] private IReadOnlyList<WholesaleProductRow> _results = [];
    [ObservableProperty] private string? _searchMessage;
    [ObservableProperty] private string? _searchError;

    /// <summary>Search as you type, like POS Billing: each change cancels the one before it.</summary>
    private int _searchSequence;
    /// <summary>
    /// The trimmed text RunSearch last searched; Enter compares against it to tell whether the
    /// shown results are stale.
    /// </summary>
    private string _searchedFor = string.Empty;

    partial void OnSearchTextChanged(string value)
    {
        SearchMessage = null;
        SearchError = null;

        // Blank or whitespace text closes the results at once and forgets the last search, with no
        // wait.
        if (value.Trim().Length == 0)
        {
            Results = [];
            ResultsOpen = false;
            _searchedFor = string.Empty;
            return;
        }

        // Each keystroke takes a new number; typing "a" then "b" quickly gives 1 and 2, and after
        // the wait only number 2 still matches and searches.
        int mine = ++_searchSequence;
        _ = Debounce();

        async Task Debounce()
        {
            await Task.Delay(120);
            // Drops the search when a newer keystroke, or RunSearch itself, has moved the counter,
            // or when the text has changed since.
            if (mine != _searchSequence || SearchText != value) return;
            RunSearch();
        }
    }

    public void RunSearch()
    {
        string text = SearchText.Trim();
        // Moves the counter so any search still waiting out its delay drops itself, as when Enter
        // arrives within 120 ms.
        _searchSequence++;
        _searchedFor = text;

        if (text.Length == 0)
        {
            Results = [];
            ResultsOpen = false;
            return;
        }

        try
        {
            SearchError = null;
            // Each row is numbered by its place, which HighlightResult and the Up and Down keys
            // use.
            Results = _backend.SearchProducts(text).Select((p, i) => new WholesaleProductRow(p, i)).ToList();
            SearchMessage = Results.Count == 0 ? $"No product matches “{text}”" : null;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            Results = [];
            SearchMessage = null;
            SearchError = $"Could not search the products: {ex.Message}";
        }

        // Opens even on no match or an error, so the message or error shows; the first row is
        // highlighted when there is one, none otherwise.
        ResultsOpen = true;
        HighlightResult(Results.Count > 0 ? 0 : -1);
    }

    public WholesaleProductRow? HighlightedResult => _resultIndex < 0 || _resultIndex >= Results.Count ? null : Results[_resultIndex];

    private void HighlightResult(int index)
    {
        _resultIndex = index;
        // Marks only the row whose number equals the index; -1 clears every mark.
        foreach (WholesaleProductRow row in Results) row.IsHighlighted = row.Index == index;
    }

    [RelayCommand]
    private void RetrySearch() => RunSearch();

    /// <summary>
    /// Enter in the search box. Tries the bar code first, then, for typed text, the highlighted
    /// search result.
    /// </summary>
    public async Task SubmitSearchAsync(bool scannerBurst = false)
    {
        string text = SearchText.Trim();
        // TillSearch gets the barcode lookup, an error sink and a fallback that re-runs a stale
        // search and returns the highlighted product, plus clearing, focusing and adding.
        await TillSearch.SubmitAsync(text, scannerBurst, App.Toasts, _backend.ByBarcode,
            message => SearchError = message,
            () =>
            {
                if (_searchedFor != text) RunSearch();
                return HighlightedResult?.Product;
            },
            () => SearchText = string.Empty, () => RequestFocus(PosFocusTarget.Search), AddProductAsync);
    }

    [RelayCommand]
    private Task AddResult(WholesaleProductRow? row)
    {
        // A missing row adds nothing and leaves the search text as it is.
        if (row is null) return Task.CompletedTask;
        SearchText = string.Empty;
        return AddProductAsync(row.Product);
    }

    /// <summary>
    /// Puts the product on the bill and leaves the focus in the search box, so the next code is
    /// never more than a keystroke away. Stock picking and the loose-by-parchoon question are
    /// POS Billing's — the same dialogs, shared, so a product that needs either gets them here too.
    /// </summary>
    public async Task AddProductAsync(Product product)
    {
        // Closes the results before any stock or parchoon dialog opens over them.
        ResultsOpen = false;

        (long BatchId, bool IsLoose)? placed = await TillAdd.PlaceAsync(this, App.Toasts, Till.Cart, product,
            _backend.BatchesWithStock(product.Id), _backend.Today, _settings.ParchoonEnabled, Till.SaleType, CartScope.Wholesale);
        // Null means nothing went on the bill; only the focus returns to the search box.
        if (placed is not { } key) { RequestFocus(PosFocusTarget.Search); return; }
        Refusal = null;
        AfterCartChange();

        // Land the eye on the line that was just added.
        SelectedLine = Lines.FirstOrDefault(l => l.Key == (product.Id, key.BatchId, key.IsLoose))
                       ?? Lines.LastOrDefault();
        RequestFocus(PosFocusTarget.Search);
    }

    // ---- Line edits -----------------------------------------------------

    internal string? TypeQuantity(WholesaleLineViewModel line, string text)
    {
        // The till returns a stock warning when it has one; it is shown as a Stock toast and
        // handed back to the row as well.
        string? warning = Till.TypeQuantity(line.Line, text);
        AfterCartChange();
        if (warning is not null) App.Toasts.Warning(warning, "Stock");
        return warning;
    }

    internal void TypePrice(WholesaleLineViewModel line, string text)
    {
        // Without the permission the row notes why and reloads from its line, dropping the typed
        // price.
        if (!CanGiveDiscount) { line.Note = DiscountDenial; line.Load(line.Line); return; }
        Till.TypePrice(line.Line, text, CanGiveDiscount);
        AfterCartChange();
    }

    internal void TypeLineDiscount(WholesaleLineViewModel line, string text, bool percent)
    {
        // Same gate as the price: the row reloads and notes the denial instead of taking the typed
        // discount.
        if (!CanGiveDiscount) { line.Note = DiscountDenial; line.Load(line.Line); return; }
        Till.TypeItemDiscount(line.Line, text, percent, CanGiveDiscount);
        AfterCartChange();
    }

    [RelayCommand]
    public void Step(WholesaleLineViewModel? line) => StepBy(line, 1);

    [RelayCommand]
    public void StepDown(WholesaleLineViewModel? line) => StepBy(line, -1);

    /// <summary>One bag or packet up or down — by the same rule the cashier's digits have.</summary>
    private void StepBy(WholesaleLineViewModel? line, int direction)
    {
        if (line is null) return;
        // Commits the row's typed values first, so the step starts from what the cashier typed.
        line.CommitAll();
        // TillStep gets the line, its key, all items, the direction, a note sink, the till's
        // stepping and a callback that selects the line and refreshes.
        TillStep.StepBy(line.Line, line.Key, Cart.Items, direction, note => line.Note = note, Till.StepQuantity, () =>
        {
            SelectedLine = line;
            AfterCartChange();
        });
    }

    [RelayCommand]
    public void ToggleLinePercent(WholesaleLineViewModel? line) => line?.ToggleDiscountMode();

    [RelayCommand]
    public void SelectLine(WholesaleLineViewModel? line) => SelectedLine = line;

    [RelayCommand]
    public void RemoveLine(WholesaleLineViewModel? line)
    {
        if (line is null) return;

        // The state before removal is kept for Undo; the state after is kept to recognise an
        // unchanged bill.
        CartState before = Cart;
        int index = Lines.IndexOf(line);
        Till.RemoveLine(line.Line);
        AfterCartChange();

        // Keeps the selection at the same position, clamped: removing the third of three lines
        // selects the new last one, and an empty bill selects none.
        SelectedLine = Lines.Count == 0 ? null : Lines[Math.Clamp(index, 0, Lines.Count - 1)];

        CartState after = Cart;
        App.Toasts.Show("info", "Line removed", line.Name, "Undo", () =>
        {
            // Undo only works while Cart still returns the very state object read after the
            // removal; a different object counts as a changed bill and only warns.
            if (!ReferenceEquals(Cart, after))
            {
                App.Toasts.Warning("The bill has changed since. Add the item again.", "Undo");
                return;
            }
            // Loads the earlier state back into the till's cart, restoring the removed line.
            Till.Cart.Load(before);
            AfterCartChange();
            RequestFocus(PosFocusTarget.Search);
        }, UndoMs);

        RequestFocus(PosFocusTarget.Search);
    }

    private void MoveSelection(int delta)
    {
        if (Lines.Count == 0) return;
        CommitEdits();
        // With no selection, moving down picks the first row and up the last; otherwise the move
        // is clamped, so Up on the first row stays there.
        int index = SelectedLine == null
            ? (delta > 0 ? 0 : Lines.Count - 1)
            : Lines.IndexOf(SelectedLine) + delta;
        SelectedLine = Lines[Math.Clamp(index, 0, Lines.Count - 1)];
    }

    // ---- The tender ------------------------------------------------------

    [RelayCommand]
    public void SelectSaleType(string? type)
    { _ = SwitchSaleTypeAsync(type!, fromKeyboard: false); }

    /// <summary>Ctrl+1/2/3. Switching to Partial lands in the paid box — that is what it is for.</summary>
    public Task SwitchSaleTypeAsync(string type, bool fromKeyboard)
    {
        // Any other text is ignored without touching the bill.
        if (type != "Credit" && type != "Partial" && type != "Cash")
        {
            return Task.CompletedTask;
        }

        CommitEdits();
        Till.SwitchSaleType(type);
        Refusal = null;
        AfterCartChange();
        // Only the keyboard switch to Partial lands in the paid box; a click or another type
        // leaves the focus alone.
        if (fromKeyboard && type == "Partial") RequestFocus(PosFocusTarget.Paid);
        return Task.CompletedTask;
    }

    // F3. Opens the bill-to dialog on the shops.
    [RelayCommand]
    public Task OpenParty() => OpenPartyAsync(startOnSuppliers: false);

    /// <summary>
    /// Opens the bill-to dialog with the shops and the suppliers; <paramref name="startOnSuppliers"/>
    /// picks which list it opens on.
    /// </summary>
    public async Task OpenPartyAsync(bool startOnSuppliers = false)
    {
        // Commits row edits before the dialog takes over the screen.
        CommitEdits();
        BillToPickerDialog dialog;
        // Both lists are read before the dialog opens; a read failure shows as an error toast and
        // no dialog opens.
        try { dialog = new BillToPickerDialog(_backend.Shops(), _backend.Suppliers(), startOnSuppliers); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            App.Toasts.Error(ex.Message, "Bill to");
            return;
        }

        // Null means the dialog closed with nothing chosen, so the party stays as it was.
        WholesaleParty? selected = await ShowAsync<WholesaleParty?>(dialog);
        if (selected is not null) SelectParty(selected);
        RequestFocus(PosFocusTarget.Search);
    }

    /// <summary>Puts the chosen shop or supplier on the bill.</summary>
    public void SelectParty(WholesaleParty party)
    {
        // The till takes the party, and the refusal is dropped since the party may have been its
        // cause.
        Till.SelectParty(party);
        Refusal = null;
        AfterCartChange();
    }

    [RelayCommand]
    public void ClearParty()
    {
        Till.ClearParty();
        AfterCartChange();
        RequestFocus(PosFocusTarget.Search);
    }

    [RelayCommand]
    public async Task NewShop()
    {
        CommitEdits();
        // A shop created from the form goes straight onto the bill as its party.
        Shop? created = await ShopForms.ShowAsync(this, App, _backend);
        if (created is not null) SelectParty(WholesaleParty.FromShop(created));
        RequestFocus(PosFocusTarget.Search);
    }

    [RelayCommand]
    public void PickMethod(string? method)
    {
        // A null method from the view is ignored.
        if (method is null) return;
        Till.PickPaymentMethod(method);
        AfterCartChange();
    }

    [RelayCommand]
    public async Task ChooseAccount()
    {
        // The picker is given the current payment mode, all accounts and the account already
        // picked.
        BankAccount? account = await ShowAsync<BankAccount?>(new AccountPickerDialog(
            Cart.PaymentMode, _backend.Accounts(), Cart.AccountId));
        if (account is not null) { Till.PickAccount(account.Id); AfterCartChange(); }
        // Focus returns to the payment methods whether or not an account was picked.
        RequestFocus(PosFocusTarget.PaymentMethod);
    }

    /// <summary>The %/fixed switch beside the bill discount.</summary>
    [RelayCommand]
    public void ToggleBillPercent() => DiscountIsPercent = !DiscountIsPercent;

    [RelayCommand]
    public void EditDate()
    {
        IsEditingDate = true;
        RequestFocus(PosFocusTarget.SaleDate);
    }

    [RelayCommand]
    public void BackToToday()
    {
        // Goes through the BackDate setter, so the till's PickBackDate with null decides and the
        // view refreshes.
        BackDate = null;
        IsEditingDate = false;
        RequestFocus(PosFocusTarget.Search);
    }

    [ObservableProperty] private bool _isEditingDate;

    // ---- Clear and complete ----------------------------------------------

    /// <summary>Esc, and the bill's Clear button. The cleared bill can be taken back from the toast.</summary>
    [RelayCommand]
    public void ClearBill()
    {
        CommitEdits();
        // Row edits are committed even while a save is running, but the bill is only cleared when
        // none is.
        if (IsProcessing) return;
        // Nothing to clear when there are no lines, no party and no back date; only the focus
        // moves.
        if (Cart.IsEmpty && Till.Party is null && Cart.BackDate is null)
        {
            RequestFocus(PosFocusTarget.Search);
            return;
        }
        // The replaced till is kept for one Undo; a second clear overwrites it.
        _undoTill = Till;
        int count = Cart.ItemCount;
        Till = new WholesaleTill();
        // The fresh till opens with the tax rate the last load recorded.
        Till.Open(_taxSetting);
        IsEditingDate = false;
        Refusal = null;
        SelectedLine = null;
        AfterCartChange();
        // With no lines the toast says only the shop and settings were reset; otherwise it counts
        // lines, as in "1 line" or "3 lines".
        App.Toasts.Show("info", "Bill cleared",
            count == 0 ? "The shop and settings were reset."
            : $"{(count == 1 ? "1 line" : $"{count} lines")} and the shop were cleared.",
            "Undo", UndoClear, UndoMs);
        RequestFocus(PosFocusTarget.Search);
    }

    /// <summary>Restores the bill <see cref="ClearBill"/> replaced. Called from the toast's Undo.</summary>
    public void UndoClear()
    {
        if (_undoTill is null) return;
        // Undo is refused while the current bill has lines or a party, so it never replaces work
        // done since the clear.
        if (!Cart.IsEmpty || Till.Party is not null)
        {
            App.Toasts.Warning("Finish or clear the current bill first.", "Undo");
            return;
        }
        Till = _undoTill;
        // Cleared so the same undo cannot be applied twice.
        _undoTill = null;
        AfterCartChange();
        SelectedLine = Lines.LastOrDefault();
        RequestFocus(PosFocusTarget.Search);
    }

    [RelayCommand]
    public Task Complete() => CompleteAsync();

    public async Task CompleteAsync()
    {
        // Ignores a second Complete during a save or while a dialog is open.
        if (IsProcessing || Dialog is not null) return;
        CommitEdits();
        Refusal = null;
        if (Cart.IsEmpty) return;

        // The backend is asked again after each question, each time with every answer gathered so
        // far.
        CheckoutAnswers answers = CheckoutAnswers.None;
        WholesaleCheckoutResult result;
        while (true)
        {
            IsProcessing = true;
            // IsProcessing stays true for the call; each handler and the finally block set it back
            // to false.
            try { result = _backend.Complete(User, Till, answers); }
            catch (CheckoutRefusedException refusal) { IsProcessing = false; Refuse(refusal.Code, refusal.Message); return; }
            catch (Exception ex) when (ex is DomainException or SqliteException or InvalidOperationException)
            { IsProcessing = false; Refusal = ex.Message; App.Toasts.Error(ex.Message, "Bill not saved"); AfterCartChange(); return; }
            finally { IsProcessing = false; }

            switch (result.Decision)
            {
                // The backend saved nothing and asked nothing; the view only refreshes.
                case WholesaleDecision.Ignored:
                    AfterCartChange();
                    return;

                // Declining to keep the extra payment as an advance sends the cashier back to the
                // paid box; accepting calls Complete again with KeepAsAdvance set.
                case WholesaleDecision.ConfirmAdvance advance:
                    AfterCartChange();
                    if (!await ShowAsync<bool>(new WholesaleAdvanceDialog(advance)))
                    {
                        RequestFocus(PosFocusTarget.Paid);
                        return;
                    }
                    answers = answers with { KeepAsAdvance = true };
                    continue;

                case WholesaleDecision.AskCheque ask:
                    AfterCartChange();
                    // The cheque dialog is given the amount, the party name and today's date from
                    // the backend.
                    ChequeDetails? cheque = await ShowAsync<ChequeDetails?>(new ChequeDialog(
                        new CheckoutDecision.AskCheque(ask.Amount, ask.PartyName), _backend.Today));
                    if (cheque is null)
                    {
                        // Escape leaves the cursor where the cashier can change the answer.
                        RequestFocus(PosFocusTarget.Paid);
                        return;
                    }
                    // The cheque details join the answers and Complete is called again with them.
                    answers = answers with { Cheque = cheque };
                    continue;

                default:
                    // Any other decision is a saved bill, handed on for the receipt.
                    await CompletedAsync(result);
                    return;
            }
        }
    }

    private void Refuse(string code, string message)
    {
        // The refusal shows on screen and as an error toast, and the view refreshes before the
        // focus moves.
        Refusal = message;
        App.Toasts.Error(message, "Cannot complete");
        AfterCartChange();
        switch (code)
        {
            case "party_required":
                // A missing party opens the bill-to picker straight away.
                OpenPartyAsync();
                break;
            case "prices_changed":
                // The first line off the till's own rate, or with a discount on it.
                SelectedLine = Lines.FirstOrDefault(l => !CheckoutGate.AtTheTillsOwnRate(l.Line, Till.SaleType, Cart.BookingRates, CartScope.Wholesale)
                                                         || l.Line.Discount > 0)
                               ?? SelectedLine;
                // The price box of the line picked above takes the focus, or of the selection
                // already held when no line matches.
                RequestFocus(PosFocusTarget.LinePrice);
                break;
            case "cash_underpaid":
            case "partial_unpaid":
            case "credit_limit":
                // Payment refusals send the cashier to the paid box when it shows, or to the
                // search box when it does not.
                RequestFocus(ShowsPaid ? PosFocusTarget.Paid : PosFocusTarget.Search);
                break;
            default:
                RequestFocus(PosFocusTarget.Search);
                break;
        }
    }

    private async Task CompletedAsync(WholesaleCheckoutResult result)
    {
        Sale sale = result.Bill;

        // The cheque toast shows only when a cheque came back and the decision is Ready, which
        // carries its amount.
        if (result.Cheque is { } cheque && result.Decision is WholesaleDecision.Ready ready)
        {
            App.Toasts.Success($"Cheque for {Fmt.Money(ready.ChequeAmount)} filed in the Cheque Register — the khata moves when it clears", "Cheque taken");
        }

        IsEditingDate = false;
        SelectedLine = null;
        // Refreshes from the till after the save, before the receipt covers the screen.
        AfterCartChange();

        ReceiptPrint print = ReceiptPrint.ForSale(_printing, App.Toasts, sale, result.Receipt, isReprint: false);
        ReceiptDialog dialog = new(sale, result.Receipt, reprint: false, _settings, print);
        // Printing is started without waiting on it, while the receipt dialog is awaited before
        // the focus returns.
        print.OpenAsync();
        await ShowAsync<bool>(dialog);

        RequestFocus(PosFocusTarget.Search);
    }

    // ---- The keyboard ----------------------------------------------------

    /// <summary>The state the key map needs to route a key.</summary>
    public PosKeyContext KeyContext(PosFocusZone zone) => new(
        Zone: zone,
        ResultsOpen: ResultsOpen && SearchText.Trim().Length > 0,
        SearchHasText: SearchText.Length > 0,
        HasLines: Lines.Count > 0,
        HasSelectedLine: SelectedLine is not null,
        DialogOpen: Dialog is not null);

    /// <summary>One key, after the seam has routed it.</summary>
    public async Task ExecuteAsync(PosKeyAction action, PosFocusZone zone = PosFocusZone.Search, bool scannerBurst = false)
    {
        switch (action)
        {
            case PosKeyAction.FocusSearch:
                CommitEdits();
                RequestFocus(PosFocusTarget.Search);
                break;
            case PosKeyAction.Customer:
                await OpenPartyAsync();
                break;
            case PosKeyAction.BillDiscount:
                if (!CanGiveDiscount) App.Toasts.Info(DiscountDenial, "Discount");
                else RequestFocus(PosFocusTarget.BillDiscount);
                break;
            case PosKeyAction.LineQty:
            case PosKeyAction.LinePrice:
            case PosKeyAction.LineDiscount:
                CommitEdits();
                if (Lines.Count == 0) { App.Toasts.Info("Add a product first (F2).", "Bill"); break; }
                // With no line selected the last one is used, so F-keys for quantity, price or
                // discount always land somewhere.
                SelectedLine ??= Lines.Last();
                // Price and discount still take the focus without the permission; the toast only
                // explains the refusal that follows.
                if (action != PosKeyAction.LineQty && !CanGiveDiscount) App.Toasts.Info(DiscountDenial, "Price");
                RequestFocus(action switch
                {
                    PosKeyAction.LineQty => PosFocusTarget.LineQty,
                    PosKeyAction.LinePrice => PosFocusTarget.LinePrice,
                    _ => PosFocusTarget.LineDiscount,
                });
                break;
            case PosKeyAction.Hold:
            case PosKeyAction.HeldBills:
                App.Toasts.Info("The wholesale till keeps its bill while you look at other screens; holding bills is a POS Billing feature.", "Wholesale");
                break;
            case PosKeyAction.Paid:
                CommitEdits();
                // A credit bill has no paid box; the toast names the keys for the types that have
                // one.
                if (!ShowsPaid) { App.Toasts.Info($"A credit bill takes no payment now. Switch to Partial or Cash (Ctrl+2 / Ctrl+3) to type what was paid.", "Paid"); break; }
                RequestFocus(PosFocusTarget.Paid);
                break;
            case PosKeyAction.PaymentMethod:
                if (!ShowsPaymentMethod)
                {
                    App.Toasts.Info("Type the paid amount first (F10): the payment method shows when money changes hands.", "Payment method");
                    if (ShowsPaid) RequestFocus(PosFocusTarget.Paid);
                    break;
                }
                RequestFocus(PosFocusTarget.PaymentMethod);
                break;
            case PosKeyAction.Confirm:
                await CompleteAsync();
                break;
            case PosKeyAction.Credit:
                await SwitchSaleTypeAsync("Credit", fromKeyboard: true);
                break;
            case PosKeyAction.Partial:
                await SwitchSaleTypeAsync("Partial", fromKeyboard: true);
                break;
            case PosKeyAction.Cash:
                await SwitchSaleTypeAsync("Cash", fromKeyboard: true);
                break;
            case PosKeyAction.SaleDate:
                EditDate();
                break;
            case PosKeyAction.DueDate:
                App.Toasts.Info("Wholesale bills take no payment date.", "Payment date");
                break;
            case PosKeyAction.ReceivedBy:
                if (!ShowsReceivedBy) { App.Toasts.Info("Received by is for credit and partial bills.", "Received by"); break; }
                RequestFocus(PosFocusTarget.ReceivedBy);
                break;
            case PosKeyAction.QuickAddCustomer:
                await NewShop();
                break;
            case PosKeyAction.RemoveLine:
                RemoveLine(SelectedLine);
                break;
            case PosKeyAction.LineUp:
            case PosKeyAction.LineDown:
                MoveSelection(action == PosKeyAction.LineUp ? -1 : 1);
                if (zone is PosFocusZone.LineQty or PosFocusZone.LinePrice or PosFocusZone.LineDiscount)
                {
                    RequestFocus(zone == PosFocusZone.LineQty ? PosFocusTarget.LineQty
                        : zone == PosFocusZone.LinePrice ? PosFocusTarget.LinePrice
                        : PosFocusTarget.LineDiscount);
                }
                break;
            case PosKeyAction.ResultUp:
            case PosKeyAction.ResultDown:
                // Clamped to the list: with three results, Down on the third stays on it; with
                // none the index becomes 0, which HighlightedResult still reads as no result.
                HighlightResult(Math.Clamp(_resultIndex + (action == PosKeyAction.ResultUp ? -1 : 1), 0, Math.Max(0, Results.Count - 1)));
                OnPropertyChanged(nameof(HighlightedResult));
                break;
            case PosKeyAction.SubmitSearch:
                await SubmitSearchAsync(scannerBurst);
                break;
            case PosKeyAction.QtyPlus:
                StepBy(SelectedLine, 1);
                break;
            case PosKeyAction.QtyMinus:
                StepBy(SelectedLine, -1);
                break;
            case PosKeyAction.CloseResults:
                ResultsOpen = false;
                break;
            case PosKeyAction.ClearSearch:
                SearchText = string.Empty;
                break;
            case PosKeyAction.ClearBill:
                ClearBill();
                break;
            case PosKeyAction.LeaveField:
                CommitEdits();
                // Leaving a field keeps the date editor open only when the bill is back-dated.
                IsEditingDate = IsEditingDate && IsBackDated;
                RequestFocus(PosFocusTarget.Search);
                break;
            case PosKeyAction.BackToToday:
                BackToToday();
                break;
            case PosKeyAction.ToggleDiscountMode:
                // In a line's discount box the selected line switches mode; anywhere else the bill
                // discount does.
                if (zone == PosFocusZone.LineDiscount)
                {
                    WholesaleLineViewModel? focused = SelectedLine;
                    focused?.ToggleDiscountMode();
                }
                else
                {
                    ToggleBillPercent();
                }
                break;
            case PosKeyAction.Help:
                await ShowAsync<bool>(new WholesaleHelpDialog());
                break;
            default:
                // PickMethod1 to PickMethod6 map to chips 0 to 5, so PickMethod3 picks the third
                // chip; a key beyond the offered chips does nothing.
                if (action >= PosKeyAction.PickMethod1 && action <= PosKeyAction.PickMethod6)
                {
                    IReadOnlyList<MethodChip> all = Methods;
                    int index = action - PosKeyAction.PickMethod1;
                    if (index < all.Count)
                    {
                        PickMethod(all[index].Method);
                        RequestFocus(PosFocusTarget.PaymentMethod);
                    }
                }
                break;
        }
    }

    // ---- Leaving ---------------------------------------------------------

    /// <summary>An open bill is lost on leaving. Saving is the only thing that keeps it — say so.</summary>
    public override async Task<bool> CanLeaveAsync()
    {
        CommitEdits();
        // An empty bill leaves without asking.
        if (Cart.IsEmpty) return true;

        // Counted in items, not lines.
        string items = Cart.ItemCount == 1 ? "1 item" : $"{Cart.ItemCount} items";
        // True when the cashier chooses to discard, which lets the screen go; Stay returns false
        // and keeps it.
        return await App.Dialogs.ConfirmAsync(
            "Leave with a bill open?",
            $"The wholesale bill ({items}, {Fmt.Money(Cart.GrandTotal)}) is not saved and will be lost.",
            "Discard the bill", danger: true, cancelLabel: "Stay");
    }

    /// <summary>
    /// Null when the backend is not open or the read fails, so AccountText shows nothing rather
    /// than throwing.
    /// </summary>
    private BankAccount? SafeAccount(long id)
    {
        try { return _backend.IsOpen ? _backend.Account(id) : null; }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { return null; }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // HasSelectedLine is computed from SelectedLine, so its change is raised alongside.
        if (e.PropertyName == nameof(SelectedLine)) base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasSelectedLine)));
    }
}
