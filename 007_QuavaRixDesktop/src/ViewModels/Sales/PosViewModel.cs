/*
 * Runs the retail till screen: one PosTill holds the open bill, and every edit goes to the till
 * first and then through AfterCartChange, which refreshes the payment account and resyncs the
 * Lines rows from Cart.Items. Products arrive through a debounced search or an Enter/scanner
 * submit, and TillAdd places them on the cart. ConfirmAsync calls the backend's Checkout, or Lift
 * when the bill is on a booking. It loops, gathering advance and cheque answers, until a sale
 * comes back; CompletedAsync then files the promise and cheque, starts printing and shows the
 * result dialog. Hold, resume and clear swap or reset the till, and removals and clears keep a
 * snapshot for an eight-second undo.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.ViewModels.Returns;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;
using QuavaRix.Printing.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// POS Billing: the retail till. One bill is open in <see cref="Till"/>; products are scanned
/// or picked into it, the customer and the tender are chosen, and F12 hands it to
/// <see cref="PosBackend.Checkout"/>. A bill can be held (parked) and resumed later.
/// </summary>
[Page("pos")]
public sealed partial class PosViewModel : DialogPageViewModel
{
    /// <summary>
    /// Every database read and write on this screen goes through the backend. Each call site
    /// catches the backend's SqliteException or InvalidOperationException and turns it into a
    /// toast, a log entry or a refusal.
    /// </summary>
    private readonly PosBackend _backend;
    /// <summary>
    /// Used only after a sale, to read gate pass data and to build the receipt print job.
    /// </summary>
    private readonly PrintServices _printing;
    /// <summary>
    /// Promises and cheques that failed to file at checkout are added here. An entry is removed
    /// only when a retry succeeds or the cashier removes it.
    /// </summary>
    private readonly PosFollowUps _followUps;

    /// <summary>The till: the cart, customer and tender of the open bill.</summary>
    public PosTill Till { get; private set; } = new();
    /// <summary>
    /// Read through Till on every access, so it follows the new till after ClearBill or UndoClear
    /// swaps it. RemoveLine's undo compares these states by reference, so the property is not
    /// cached in a field.
    /// </summary>
    private CartState Cart => Till.Cart.State;

    /// <summary>
    /// Refresh keeps these rows in step with Cart.Items by each line's Key. It loads matching rows
    /// and creates a PosLineViewModel for new lines.
    /// </summary>
    public ObservableCollection<PosLineViewModel> Lines { get; } = new();

    /// <summary>
    /// Stays an empty settings set until OnLoadAsync reads the real ones. Until then Methods,
    /// bookings and loose-stock checks see only the defaults.
    /// </summary>
    private ShopSettings _settings = new(new Dictionary<string, string>());
    /// <summary>
    /// The tax_percent value the open till was opened or last updated with. ClearBill opens the
    /// fresh till with it, and OnLoadAsync compares against it to decide whether to re-apply tax.
    /// </summary>
    private string? _taxSetting;
    /// <summary>
    /// False until the first load creates the till. Later loads keep the open bill, because the
    /// page is kept alive.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// Index of the highlighted search result; -1 means none is highlighted.
    /// </summary>
    private int _resultIndex = -1;
    /// <summary>
    /// Cached chips, so the same chip objects survive repeated reads of Methods while the offered
    /// list does not change.
    /// </summary>
    private IReadOnlyList<MethodChip> _methods = [];

    /// <summary>How long a removed line or a cleared bill can be taken back, as on the wholesale till.</summary>
    public const double UndoMs = 8000;
    /// <summary>
    /// The till ClearBill replaced. It is null when nothing can be restored, and it is consumed by
    /// UndoClear.
    /// </summary>
    private PosTill? _undoTill;
    /// <summary>
    /// The latest undo toast. Ctrl+Z runs its action only while the toast is still in
    /// App.Toasts.Items.
    /// </summary>
    private Toast? _undoToast;

    /// <summary>The booking the bill is lifting from, as it was picked (Ctrl+B).</summary>
    private Booking? _booking;

    /// <summary>The transaction of a checkout whose commit went unanswered; asked about before the sale is tried again.</summary>
    private (string Xid, PosTill Till)? _uncertainCommit;

    /// <summary>
    /// Its change handler flags the matching row's IsSelected. The OnPropertyChanged override also
    /// raises HasSelectedLine.
    /// </summary>
    [ObservableProperty] private PosLineViewModel? _selectedLine;
    /// <summary>
    /// True only while the backend checkout or lift call runs. ConfirmAsync and ClearBill do
    /// nothing while it is set.
    /// </summary>
    [ObservableProperty] private bool _isProcessing;
    /// <summary>
    /// The text of the last failed or stopped checkout. It is cleared by customer, booking, sale
    /// type and product changes and at each new confirm.
    /// </summary>
    [ObservableProperty] private string? _refusal;
    /// <summary>
    /// Held bill count shown on screen; it is re-read after every hold, discard and resume.
    /// </summary>
    [ObservableProperty] private long _heldCount;
    /// <summary>
    /// Re-read on load, after a sale, and when an earlier uncertain save turns out to have gone
    /// through.
    /// </summary>
    [ObservableProperty] private string? _nextInvoiceNumber;
    /// <summary>
    /// Bar text offering the customer's open bookings, built in SelectCustomerAsync. It is cleared
    /// on walk-in, hold, clear and sale.
    /// </summary>
    [ObservableProperty] private string? _bookingOffer;

    /// <summary>How many lines a page key moves; the view counts it from the list's viewport.</summary>
    public int LinesPerPage { get; set; } = 8;

    /// <summary>
    /// The till itself is not made here. The first OnLoadAsync opens it once the tax setting is
    /// known.
    /// </summary>
    public PosViewModel(AppServices app, PosBackend backend, PrintServices printing, PosFollowUps followUps) : base(app)
    {
        _backend = backend;
        _printing = printing;
        _followUps = followUps;
    }

    /// <summary>The cheques and payment dates this PC still has to file.</summary>
    public PosFollowUps ToFile => _followUps;

    /// <summary>Some other part of the screen should take the keyboard.</summary>
    public event EventHandler<PosFocusTarget>? FocusRequested;

    public override string Title => "POS Billing";
    public override string Subtitle => "F2 scan · F3 customer · F8 hold · F9 held bills · F12 confirm";
    public override string Icon => "store";
    public override bool FullBleed => true;

    /// <summary>Kept alive so the open bill survives leaving the screen.</summary>
    public override bool KeepAlive => true;

    /// <summary>
    /// Throws when nobody is signed in. Every backend write on this screen passes this user, so no
    /// write can happen without a sign-in.
    /// </summary>
    private SignedInUser User => App.Shell.User ?? throw new InvalidOperationException("Sign in to use the till.");

    /// <summary>
    /// The giveDiscount permission is passed into the till's price and discount methods. The till,
    /// not this class, decides what the flag allows there.
    /// </summary>
    public bool CanGiveDiscount => App.Shell.Can("giveDiscount");

    /// <summary>A line on a booking may have its booked rate typed back in without the discount permission.</summary>
    public bool CanTypeBookedRate(CartLine line) => Till.HasBookedRate(line);

    public bool IsCartEmpty => Cart.IsEmpty;
    public override bool HasUnsavedWork => !Cart.IsEmpty;
    /// <summary>
    /// Example: an ItemCount of 1 gives "1 item", and 0 or 3 give "0 items" or "3 items".
    /// </summary>
    public string ItemCountText => Cart.ItemCount == 1 ? "1 item" : $"{Cart.ItemCount} items";

    // ---- Customer ---------------------------------------------------------

    public bool HasCustomer => Till.CustomerId is not null;
    public string CustomerTitle => Till.CustomerTitle;
    public string? CustomerHint => Till.CustomerHint;

    // ---- Booking ----------------------------------------------------------

    /// <summary>The booking the open bill lifts from, while the cart is still on it.</summary>
    private Booking? ActiveBooking => _booking is { } b && Cart.BookingId == b.Id ? b : null;
    /// <summary>
    /// True only while the cart's BookingId still equals the picked booking's Id. If the cart
    /// leaves the booking, lifting ends even though _booking still holds the old booking.
    /// </summary>
    public bool IsLifting => ActiveBooking is not null;
    /// <summary>
    /// Formatted by BookingRules.Active on each read. When not lifting it is null, so the three
    /// booking texts are null and BookingLines is empty.
    /// </summary>
    private (string Number, string Advance, string Note, IReadOnlyList<(string Product, string Left)> Lines)? ActiveText =>
        ActiveBooking is { } b ? BookingRules.Active(b, Fmt.CurrencySymbol) : null;
    public string? BookingTitle => ActiveText?.Number;
    public string? BookingAdvance => ActiveText?.Advance;
    public string? BookingNote => ActiveText?.Note;

    /// <summary>
    /// Builds a new list on every read from the formatted product and quantity-left pairs.
    /// </summary>
    public IReadOnlyList<PosBookingLine> BookingLines =>
        ActiveText?.Lines.Select(l => new PosBookingLine(l.Product, l.Left)).ToList() ?? [];

    /// <summary>
    /// With a picked customer the getter shows empty, so the walk-in name box only ever shows a
    /// name typed for a walk-in.
    /// </summary>
    public string WalkInName
    {
        get => Till.CustomerId is null ? Till.CustomerName : string.Empty;
        set { Till.SetWalkInName(value); AfterCartChange(); }
    }

    // ---- Sale type, dates -------------------------------------------------

    public string SaleType => Till.SaleType;
    /// <summary>
    /// The sale type is one of three plain strings. SwitchSaleType accepts only these, so these
    /// comparisons cover every case.
    /// </summary>
    public bool IsCredit => Till.SaleType == "Credit";
    public bool IsPartial => Till.SaleType == "Partial";
    public bool IsCash => Till.SaleType == "Cash";

    /// <summary>
    /// Uses the backend's clock while the backend is open, and the machine's clock otherwise. It
    /// drives the back date range, the due date steps and follow-up timestamps.
    /// </summary>
    public DateTime Now => _backend.IsOpen ? _backend.Now : DateTime.Now;
    public bool IsBackDated => Cart.BackDate is not null;
    /// <summary>
    /// The earliest back date is 1 January five years back: if Now falls in year Y, the picker
    /// starts at 1 January of Y−5 and ends today.
    /// </summary>
    public DateTime BackDateFirst => new DateTime(Now.Year - 5, 1, 1);
    public DateTime BackDateLast => Now.Date;

    public DateTime? BackDate
    {
        // Only the date part is shown, so a time carried on the back date never reaches the
        // picker.
        get => Cart.BackDate?.Date;
        set
        {
            // A date the till refuses raises DomainException, which becomes a warning.
            // AfterCartChange still runs, so the picker re-reads and shows the till's actual date.
            try { Till.PickBackDate(value is { } d ? DateOnly.FromDateTime(d) : null, Now); }
            catch (DomainException domain) { App.Toasts.Warning(domain.Message, "Sale date"); }
            AfterCartChange();
        }
    }

    public bool ShowsDueDate => Till.ShowsDueDate;

    public DateTime? DueDate
    {
        // DateOnly is widened to midnight of that day for the date picker.
        get => Till.DueDate?.ToDateTime(TimeOnly.MinValue);
        set => SetDue(value is { } d ? DateOnly.FromDateTime(d) : null);
    }

    /// <summary>
    /// The till checks the date against today. A refused date becomes a warning, and DueDate is
    /// raised either way so the picker snaps back to the till's value.
    /// </summary>
    private void SetDue(DateOnly? date)
    {
        try { Till.SetDueDate(date, DateOnly.FromDateTime(Now)); }
        catch (DomainException domain) { App.Toasts.Warning(domain.Message, "Payment date"); }
        OnPropertyChanged(nameof(DueDate));
    }

    // ---- Discount and tender ----------------------------------------------

    public string DiscountText
    {
        get => Till.DiscountText;
        // Permission is judged inside the till: the typed text and the CanGiveDiscount flag go in
        // together, and the refresh shows whatever the till kept.
        set { Till.TypeDiscount(value, CanGiveDiscount); AfterCartChange(); }
    }

    public bool DiscountIsPercent
    {
        get => Till.DiscountIsPercent;
        // Switching between percent and amount also goes through the till with the permission
        // flag, so a cashier without it cannot change the mode.
        set { Till.SetDiscountMode(value, CanGiveDiscount); AfterCartChange(); }
    }

    public string? DiscountPreview => Till.DiscountPreview(Fmt.CurrencySymbol);

    /// <summary>Credit takes no money now; Partial and Cash type what was paid.</summary>
    public bool ShowsPaid => Till.SaleType != "Credit";

    public string PaidText
    {
        // Shows the cart's stored paid amount formatted by Num.Text, not the raw text the cashier
        // typed.
        get => Num.Text(Cart.PaidAmount);
        set { Till.TypePaid(value); AfterCartChange(); }
    }

    public bool ShowsPaymentMethod => Till.ShowsPaymentMethod;

    public IReadOnlyList<MethodChip> Methods
    {
        get
        {
            // Which methods are offered depends on whether cheques are enabled in the settings.
            IReadOnlyList<string> offered = PaymentMethods.Offered(_settings.ChequeEnabled);
            // Chips are rebuilt only when the offered method sequence differs. Each chip's index i
            // is what the PickMethod1 to PickMethod6 keys select by.
            if (!_methods.Select(m => m.Method).SequenceEqual(offered))
                _methods = offered.Select((m, i) => new MethodChip(m, i)).ToList();
            // Selection flags are reset on every read from Cart.PaymentMode, so exactly the cart's
            // current method shows as picked.
            foreach (MethodChip chip in _methods) chip.IsSelected = chip.Method == Cart.PaymentMode;
            return _methods;
        }
    }

    public bool ShowsReceivedBy => Till.ShowsReceivedBy;

    public string ReceivedByText
    {
        // The received-by name lives in Cart.Notes behind the prefix "Received by: ". Example:
        // notes of "Received by: X" show "X", and notes without the prefix show empty.
        get => Cart.Notes is { } notes && notes.StartsWith("Received by: ", StringComparison.Ordinal) ? notes["Received by: ".Length..] : string.Empty;
        // Only this one property is raised, not a full refresh, so typing here does not resync the
        // line rows.
        set { Till.TypeReceivedBy(value); OnPropertyChanged(nameof(ReceivedByText)); }
    }

    public string SubtotalText => Fmt.Money(Cart.Subtotal);
    /// <summary>
    /// The bill discount is shown with a leading minus sign, as an amount taken off the subtotal.
    /// </summary>
    public string BillDiscountText => $"−{Fmt.Money(Cart.Discount)}";
    public bool HasTax => Cart.Tax > 0;
    public string TaxText => Fmt.Money(Cart.TotalTax);
    public string GrandTotalText => Fmt.Money(Cart.GrandTotal);
    public string BalanceText => Fmt.Money(Cart.Balance);

    /// <summary>
    /// Both the label and the enabled state depend on IsProcessing. OnIsProcessingChanged raises
    /// them whenever a checkout starts or ends.
    /// </summary>
    public string ConfirmLabel => Till.ConfirmLabel(Fmt.CurrencySymbol, IsProcessing);
    public bool CanConfirm => Till.CanConfirm(IsProcessing);

    public bool HasSelectedLine => SelectedLine is not null;

    // ---- Loading ------------------------------------------------------------

    protected override Task OnLoadAsync()
    {
        // Reading User first makes the load fail when nobody is signed in, before any settings or
        // till work.
        _ = User;
        // A database error is rewrapped as InvalidOperationException, keeping the message and the
        // inner exception.
        try { _settings = _backend.Settings(); }
        catch (SqliteException ex) { throw new InvalidOperationException(ex.Message, ex); }

        // The tax setting is read with an empty-string default and compared as a string against
        // the remembered value.
        string? tax = _settings.Get("tax_percent", "");
        // Only the first load makes and opens a till. Later visits keep the open bill because the
        // page is kept alive.
        if (!_opened)
        {
            _taxSetting = tax;
            Till = new PosTill();
            Till.Open(tax);
            _opened = true;
        }
        else if (tax != _taxSetting)
        {
            // On a later visit tax is re-applied to the open bill only when the setting changed
            // since it was last applied.
            _taxSetting = tax;
            Till.ApplyTaxSetting(tax);
        }

        Refusal = null;
        ReadHeldCount();
        ReadNextInvoice();
        // Runs after the counts are read, so the final refresh shows them together with the bill.
        AfterCartChange();
        RequestFocus(PosFocusTarget.Search);
        return Task.CompletedTask;
    }

    public override void OnLeave()
    {
        // Pending typed edits in line cells are committed before leaving, so they are not lost
        // with the open bill kept alive.
        CommitEdits();
        ResultsOpen = false;
        base.OnLeave();
    }

    private void ReadHeldCount()
    {
        // On error the count is only logged and keeps its previous value.
        try { HeldCount = _backend.HeldCount(); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Counting the held bills", ex); }
    }

    /// <summary>The invoice number the next checkout will take, shown on the sale screen.</summary>
    private void ReadNextInvoice()
    {
        // On error the number is only logged, and the screen keeps showing the last number it
        // read.
        try { NextInvoiceNumber = _backend.NextInvoiceNumber(); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Reading the next invoice number", ex); }
    }

    /// <summary>
    /// The one step after every till edit. It tells the till the default account for the current
    /// payment mode, when that field is showing and the backend is open, then refreshes the screen.
    /// A failed account read is logged and the refresh still runs.
    /// </summary>
    private void AfterCartChange()
    {
        if (Till.ShowsPaymentMethod && _backend.IsOpen)
        {
            try { Till.ReportPaymentFieldAccount(_backend.DefaultAccountFor(Cart.PaymentMode)); }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Reading the default account", ex); }
        }
        Refresh();
    }

    public void Refresh()
    {
        // Rows are matched to cart lines by Key. A matching row is reloaded from its line, and a
        // new line gets a new PosLineViewModel.
        TillRows.Sync(Lines, Cart.Items, l => l.Key, (l, line) => l.Load(line), line => new PosLineViewModel(this, line));

        // When the selected row is no longer in the list, selection falls back to the last row, or
        // to null if the list is empty.
        if (SelectedLine != null && !Lines.Contains(SelectedLine)) SelectedLine = Lines.LastOrDefault();
        foreach (PosLineViewModel line in Lines) line.IsSelected = ReferenceEquals(line, SelectedLine);
        // An empty property name raises PropertyChanged for every property, so all totals, labels
        // and flags re-read at once.
        OnPropertyChanged(string.Empty);
    }

    public void CommitEdits()
    {
        // Walks a copy of Lines, so the loop is not upset if a commit changes the collection.
        foreach (PosLineViewModel line in Lines.ToList()) line.CommitAll();
    }

    private void RequestFocus(PosFocusTarget target) => FocusRequested?.Invoke(this, target);

    partial void OnSelectedLineChanged(PosLineViewModel? value)
    {
        foreach (PosLineViewModel line in Lines) line.IsSelected = ReferenceEquals(line, value);
    }

    partial void OnIsProcessingChanged(bool value)
    {
        // Raised by hand because both are computed from IsProcessing and the till, and are not
        // stored.
        OnPropertyChanged(nameof(ConfirmLabel));
        OnPropertyChanged(nameof(CanConfirm));
    }

    // ---- Search ---------------------------------------------------------

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _resultsOpen;
    [ObservableProperty] private IReadOnlyList<PosProductRow> _results = [];
    [ObservableProperty] private string? _searchMessage;

    /// <summary>
    /// Bumped by each keystroke and by every RunSearch. A debounced search runs only if its number
    /// is still the latest.
    /// </summary>
    private int _searchSequence;
    /// <summary>
    /// The text of the last search that actually ran. SubmitSearchAsync searches again when the box
    /// no longer matches it.
    /// </summary>
    private string _searchedFor = string.Empty;

    partial void OnSearchTextChanged(string value)
    {
        SearchMessage = null;
        // Whitespace-only text closes the results without a search and forgets the last searched
        // text.
        if (value.Trim().Length == 0)
        {
            Results = [];
            ResultsOpen = false;
            _searchedFor = string.Empty;
            return;
        }

        // Example: typing "a" then "b" quickly gives "a" the number 1 and "b" the number 2. When
        // the 120 ms delay for "a" ends the sequence is 2, so only "b" searches.
        int mine = ++_searchSequence;
        _ = Debounce();

        async Task Debounce()
        {
            await Task.Delay(120);
            // Dropped if a newer keystroke or a RunSearch came since, or if the box no longer
            // holds this text.
            if (mine != _searchSequence || SearchText != value) return;
            RunSearch();
        }
    }

    public void RunSearch()
    {
        string text = SearchText.Trim();
        // Bumping the sequence here drops any debounced search still waiting for older text.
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
            // Each row carries the current sale type and its own index. The index is what the
            // highlight and the arrow keys use.
            Results = _backend.SearchProducts(text).Select((p, i) => new PosProductRow(p, Till.SaleType, i)).ToList();
            SearchMessage = Results.Count == 0 ? $"No product matches “{text}”" : null;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            Results = [];
            SearchMessage = $"Could not search the products: {ex.Message}";
        }

        // Results open even when empty or failed, so the message line is visible.
        ResultsOpen = true;
        // The first result is highlighted when there is one. Otherwise -1 leaves nothing
        // highlighted.
        HighlightResult(Results.Count > 0 ? 0 : -1);
    }

    /// <summary>
    /// Null for -1 or for any index past the current list, which can happen when a new search
    /// returns fewer rows.
    /// </summary>
    public PosProductRow? HighlightedResult => _resultIndex < 0 || _resultIndex >= Results.Count ? null : Results[_resultIndex];

    private void HighlightResult(int index)
    {
        _resultIndex = index;
        foreach (PosProductRow row in Results) row.IsHighlighted = row.Index == index;
        OnPropertyChanged(nameof(HighlightedResult));
    }

    /// <summary>Enter in the search box: the bar code first, then the highlighted result.</summary>
    public async Task SubmitSearchAsync(bool scannerBurst = false)
    {
        string text = SearchText.Trim();
        // TillSearch tries the text as a bar code through ByBarcode first. The callbacks let it
        // set the message, fetch the highlighted product, clear the box, return focus and add the
        // product.
        await TillSearch.SubmitAsync(text, scannerBurst, App.Toasts, _backend.ByBarcode,
            message => SearchMessage = message,
            () =>
            {
                // If the text changed since the last search ran, for example when Enter comes
                // before the 120 ms debounce, the search runs now so Enter acts on what is typed.
                if (_searchedFor != text) RunSearch();
                return HighlightedResult?.Product;
            },
            () => SearchText = string.Empty, () => RequestFocus(PosFocusTarget.Search), AddProductAsync);
    }

    [RelayCommand]
    private Task AddResult(PosProductRow? row)
    {
        // A null row, such as a click with nothing under it, adds nothing.
        if (row is null) return Task.CompletedTask;
        SearchText = string.Empty;
        return AddProductAsync(row.Product);
    }

    /// <summary>Puts the product on the bill: batch picking and the loose question as the till's stock rules ask.</summary>
    public async Task AddProductAsync(Product product)
    {
        // The results close before placing, so any batch or loose question dialog is not drawn
        // over the open list.
        ResultsOpen = false;

        (long BatchId, bool IsLoose)? placed = await TillAdd.PlaceAsync(this, App.Toasts, Till.Cart, product,
            _backend.BatchesWithStock(product.Id), _backend.Today, _settings.ParchoonEnabled, Till.SaleType, CartScope.Retail);
        // Null means the cashier cancelled or the product could not be placed. The bill is
        // unchanged and focus goes back to the search.
        if (placed is not { } key) { RequestFocus(PosFocusTarget.Search); return; }
        Refusal = null;
        AfterCartChange();

        // Land the eye on the line that was just added.
        SelectedLine = Lines.FirstOrDefault(l => l.Key == (product.Id, key.BatchId, key.IsLoose))
                       ?? Lines.LastOrDefault();
        // Focus returns to search after each add, so scanning can go on without touching the
        // mouse.
        RequestFocus(PosFocusTarget.Search);
    }

    // ---- Line edits -----------------------------------------------------

    internal string? TypeQuantity(PosLineViewModel line, string text)
    {
        // The till applies the quantity and may return a stock warning. The warning is shown as a
        // toast and also returned to the caller.
        string? warning = Till.TypeQuantity(line.Line, text);
        AfterCartChange();
        if (warning is not null) App.Toasts.Warning(warning, "Stock");
        return warning;
    }

    internal void TypePrice(PosLineViewModel line, string text)
    {
        // When the price is not editable, the row is reloaded from its cart line, which throws
        // away the typed text.
        if (!line.CanEditPrice) { line.Load(line.Line); return; }
        Till.TypePrice(line.Line, text, CanGiveDiscount);
        AfterCartChange();
    }

    internal void TypeLineDiscount(PosLineViewModel line, string text, bool percent)
    {
        // Without the discount permission the typed discount is thrown away the same way.
        if (!CanGiveDiscount) { line.Load(line.Line); return; }
        Till.TypeItemDiscount(line.Line, text, percent, CanGiveDiscount);
        AfterCartChange();
    }

    private void StepBy(PosLineViewModel? line, int direction)
    {
        if (line is null) return;
        // Pending edits on the line are committed first, so the step starts from the committed
        // quantity.
        line.CommitAll();
        // TillStep uses the line's key and the cart items to step through Till.StepQuantity, and
        // can set a note on the row. The final callback reselects this row and refreshes.
        TillStep.StepBy(line.Line, line.Key, Cart.Items, direction, note => line.Note = note, Till.StepQuantity, () =>
        {
            SelectedLine = line;
            AfterCartChange();
        });
    }

    [RelayCommand]
    public void RemoveLine(PosLineViewModel? line)
    {
        if (line is null) return;
        // The cart state from before the removal is kept for the toast's Undo (Ctrl+Z).
        CartState before = Cart;
        // The row's position is taken before removal, so selection can stay at the same place in
        // the list.
        int index = Lines.IndexOf(line);
        Till.Cart.RemoveItem(line.Line.ProductId, line.Line.BatchId, line.Line.IsLoose);
        AfterCartChange();
        // Example: removing the last of three rows (index 2) selects the new last row at index 1.
        // Removing the only row leaves nothing selected.
        SelectedLine = Lines.Count == 0 ? null : Lines[Math.Clamp(index, 0, Lines.Count - 1)];

        // The state right after removal; the undo below compares the current cart to it by
        // reference.
        CartState after = Cart;
        _undoToast = App.Toasts.Show("info", "Line removed", line.Name, "Undo", () =>
        {
            // Undo applies only while the cart is still the very state left by the removal.
            if (!ReferenceEquals(Cart, after))
            {
                App.Toasts.Warning("The bill has changed since. Add the item again.", "Undo");
                return;
            }
            Till.Cart.Load(before);
            AfterCartChange();
            RequestFocus(PosFocusTarget.Search);
        }, UndoMs);
        RequestFocus(PosFocusTarget.Search);
    }

    /// <summary>Ctrl+Z: the Undo of the removed line's or the cleared bill's toast, while it is on screen.</summary>
    public void Undo()
    {
        // Runs the toast's own action only while that toast is still listed. The field is cleared
        // either way, so a second Ctrl+Z does nothing.
        if (_undoToast is { } toast && App.Toasts.Items.Contains(toast)) App.Toasts.RunActionCommand.Execute(toast);
        _undoToast = null;
    }

    private void MoveSelection(int delta)
    {
        if (Lines.Count == 0) return;
        CommitEdits();
        // With nothing selected, moving down starts at the first row and moving up at the last.
        // Otherwise the offset is added and clamped: with 5 rows, index 3 and a page of 8 gives
        // 11, clamped to 4.
        int index = SelectedLine == null
            ? (delta > 0 ? 0 : Lines.Count - 1)
            : Lines.IndexOf(SelectedLine) + delta;
        SelectedLine = Lines[Math.Clamp(index, 0, Lines.Count - 1)];
    }

    // ---- Customer -------------------------------------------------------

    [RelayCommand]
    public async Task ChooseCustomer()
    {
        // Typed cell edits are committed before a dialog takes the keyboard.
        CommitEdits();
        CustomerPickerDialog picker = new(_backend);
        // "New customer" in the picker opens the quick-add form, prefilled with the name typed in
        // the picker. A customer added there is handed back to the picker.
        picker.NewCustomerRequested += async (_, name) =>
        {
            Customer? added = await ShowAsync<Customer?>(new QuickAddCustomerDialog(name ?? string.Empty, form => _backend.AddCustomer(User, form)));
            if (added is not null) picker.Pick(new PosCustomerRow(added, 0));
        };
        Customer? customer = await ShowAsync<Customer?>(picker);
        // A cancelled picker returns null and the bill keeps its current customer.
        if (customer is not null) await SelectCustomerAsync(customer);
        RequestFocus(PosFocusTarget.Search);
    }

    [RelayCommand]
    public async Task QuickAddCustomer()
    {
        CommitEdits();
        Customer? added = await ShowAsync<Customer?>(new QuickAddCustomerDialog(string.Empty, form => _backend.AddCustomer(User, form)));
        if (added is not null) await SelectCustomerAsync(added);
        RequestFocus(PosFocusTarget.Search);
    }

    private async Task SelectCustomerAsync(Customer customer)
    {
        // A booking belongs to its customer: another customer takes the bill out of it.
        if (ActiveBooking is { } booking && booking.CustomerId != customer.Id) BookingRules.Leave(Till);
        Till.SelectCustomer(customer);
        Refusal = null;
        BookingOffer = null;
        IReadOnlyList<Booking> open = [];
        // A failed read of bookings is logged and treated as no open bookings, so the customer is
        // still picked.
        try { open = _backend.OpenBookings(customer.Id); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Reading the customer's bookings", ex); }
        if (BookingRules.BarShown(_settings.BookingsEnabled, customer.Id, open))
        {
            var (message, detail, action) = BookingRules.Offer(open, Fmt.CurrencySymbol);
            // Example: the offer's message, detail and action are joined by " · ", with the Ctrl+B
            // shortcut after them.
            BookingOffer = $"{message} · {detail} · {action} (Ctrl+B)";
        }
        AfterCartChange();
        HighRiskWarning? warning = null;
        // The high-risk check runs after the cart refresh, so the warning dialog opens over a
        // screen that already shows the new customer. A failed read is logged and no warning is
        // shown.
        try { warning = _backend.HighRisk(customer); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Reading the customer's promises", ex); }
        if (warning is not null) await ShowAsync<bool>(new HighRiskDialog(warning));
    }

    [RelayCommand]
    public void WalkIn()
    {
        // A walk-in has no bookings, so the bill leaves any booking it was lifting from before the
        // customer is cleared.
        if (ActiveBooking is not null) BookingRules.Leave(Till);
        BookingOffer = null;
        Till.ClearCustomer();
        AfterCartChange();
        RequestFocus(PosFocusTarget.Search);
    }

    /// <summary>Ctrl+B: the customer's open bookings, the chooser when there are several, and the bill on the picked one.</summary>
    [RelayCommand]
    public async Task LiftFromBooking()
    {
        CommitEdits();
        // Bookings belong to a customer, so without one the key only shows a hint.
        if (Till.CustomerId is not { } customerId) { App.Toasts.Info("Choose the customer first (F3).", "Booking"); return; }
        IReadOnlyList<Booking> open;
        // Unlike SelectCustomerAsync, a failed read here is shown to the cashier, because they
        // asked for the bookings directly.
        try { open = _backend.OpenBookings(customerId); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { App.Toasts.Error(ex.Message, "Bookings"); return; }
        if (!BookingRules.BarShown(_settings.BookingsEnabled, customerId, open))
        {
            App.Toasts.Info("This customer has no open booking.", "Booking");
            return;
        }
        // The chooser opens only when BookingRules says it is needed; otherwise the first open
        // booking is used.
        Booking? booking = BookingRules.NeedsChooser(open)
            ? await ShowAsync(new BookingChooserDialog(open, Fmt.CurrencySymbol))
            : open[0];
        // A cancelled chooser gives null and leaves the bill as it was.
        if (booking is not null)
        {
            BookingRules.Pick(Till, booking);
            // Remembered so ActiveBooking can show it, for as long as the cart keeps this
            // booking's Id.
            _booking = booking;
            Refusal = null;
            AfterCartChange();
        }
        RequestFocus(PosFocusTarget.Search);
    }

    /// <summary>Takes the bill out of the booking; its lines go back to the list rates.</summary>
    [RelayCommand]
    public void LeaveBooking()
    {
        // Does nothing when the bill is not lifting from a booking.
        if (ActiveBooking is null) return;
        BookingRules.Leave(Till);
        AfterCartChange();
        RequestFocus(PosFocusTarget.Search);
    }

    // ---- Tender ---------------------------------------------------------

    [RelayCommand]
    public void SelectSaleType(string? type) => SwitchSaleType(type, fromKeyboard: false);

    private void SwitchSaleType(string? type, bool fromKeyboard)
    {
        // Only the three known sale types are accepted. Any other command parameter is ignored.
        if (type != "Credit" && type != "Partial" && type != "Cash") return;
        CommitEdits();
        Till.SwitchSaleType(type);
        Refusal = null;
        AfterCartChange();
        // Choosing Partial from the keyboard jumps straight to the paid amount, the next thing to
        // type.
        if (fromKeyboard && type == "Partial") RequestFocus(PosFocusTarget.Paid);
    }

    [RelayCommand]
    public void PickMethod(string? method)
    {
        // A null parameter, from a chip with no method, changes nothing.
        if (method is null) return;
        Till.PickPaymentMethod(method);
        AfterCartChange();
    }

    [RelayCommand]
    public void ToggleBillPercent() => DiscountIsPercent = !DiscountIsPercent;

    // ---- Hold and resume ------------------------------------------------

    [RelayCommand]
    public async Task Hold()
    {
        CommitEdits();
        // An empty bill is not parked; the cashier only gets a note.
        if (Cart.IsEmpty) { App.Toasts.Info("There is nothing on the bill to hold.", "Hold"); return; }
        string? label = await ShowAsync<string?>(new HoldBillDialog(Till.CustomerName));
        // A cancelled label dialog leaves the bill open and unchanged.
        if (label is null) { RequestFocus(PosFocusTarget.Search); return; }
        try
        {
            // The till builds the request from its bill and the label, and the backend saves it
            // under the signed-in user.
            _backend.Park(User, Till.HoldRequest(label));
            // Only after the backend accepted the bill is the till reset. If parking fails, the
            // bill stays open and only an error is shown.
            Till.AfterHold();
            BookingOffer = null;
            _uncertainCommit = null;   // the held bill is another's now; the till starts a new one
            SelectedLine = null;
            App.Toasts.Success("The bill is held. F9 brings it back.", "Held");
        }
        catch (Exception ex) when (ex is DomainException or SqliteException or InvalidOperationException)
        {
            App.Toasts.Error(ex.Message, "Bill not held");
        }
        // The count is re-read whether or not the hold succeeded.
        ReadHeldCount();
        AfterCartChange();
        RequestFocus(PosFocusTarget.Search);
    }

    [RelayCommand]
    public async Task HeldBills()
    {
        CommitEdits();
        // The dialog gets the backend's held-bill reader and the clock, so it can list held bills
        // and re-list them after a discard.
        HeldBillsDialog dialog = new(_backend.HeldBills, () => Now);
        dialog.DiscardRequested += (_, bill) =>
        {
            // A discard removes the held bill with a fixed reason. On failure only an error is
            // shown, and the list and count are still re-read.
            try { _backend.RemoveHeld(User, bill.Id, "Discarded from the held bills"); }
            catch (Exception ex) when (ex is DomainException or SqliteException or InvalidOperationException) { App.Toasts.Error(ex.Message, "Not discarded"); }
            dialog.Reload();
            ReadHeldCount();
        };
        ParkedSale? parked = await ShowAsync<ParkedSale?>(dialog);
        if (parked is not null)
        {
            try
            {
                // The till takes the parked bill back and looks up each product through the
                // backend. It reports how many lines were dropped or trimmed, and ResumeNotice
                // builds a warning only when there is something to say.
                var (dropped, trimmed) = Till.Resume(parked, _backend.Product);
                // The held bill is removed only after it was resumed into the till. If Resume
                // throws, it stays in the held list.
                _backend.RemoveHeld(User, parked.Id, "Resumed");
                if (PosTill.ResumeNotice(dropped, trimmed) is { } notice) App.Toasts.Warning(notice, "Resumed");
                // The held bill names only the customer's id: it is looked up as picking one does,
                // so its balance and credit limit are checked again at checkout.
                if (Till.CustomerId is { } customerId && _backend.Customer(customerId) is { } customer)
                    await SelectCustomerAsync(customer);
            }
            catch (Exception ex) when (ex is DomainException or SqliteException or InvalidOperationException)
            {
                App.Toasts.Error(ex.Message, "Cannot resume");
            }
            AfterCartChange();
            // The last row is selected, so the arrow keys start from the end of the resumed bill.
            SelectedLine = Lines.LastOrDefault();
        }
        // Re-read even when the dialog was cancelled, since discards may have happened inside it.
        ReadHeldCount();
        RequestFocus(PosFocusTarget.Search);
    }

    /// <summary>Esc, and the Clear bill button. The cleared bill can be taken back from the toast (Ctrl+Z).</summary>
    [RelayCommand]
    public void ClearBill()
    {
        CommitEdits();
        // Commits first, then refuses while a checkout is running, so a bill being saved is not
        // swapped out.
        if (IsProcessing) return;
        // An empty bill with no customer and no back date has nothing to take back, so no undo toast
        // is shown.
        bool nothing = Cart.IsEmpty && Till.CustomerId is null && Cart.BackDate is null;
        // The item count is taken before the till is replaced, for the toast text.
        int count = Cart.ItemCount;
        // The whole till is kept, with its lines, customer, sale type and date, so Undo can put it back.
        if (!nothing) _undoTill = Till;
        // The fresh till opens with the tax setting last applied, not one read again from the
        // database.
        Till = new PosTill();
        Till.Open(_taxSetting);
        Refusal = null;
        BookingOffer = null;
        SelectedLine = null;
        AfterCartChange();
        if (!nothing)
        {
            // Example: 0 items says the customer and settings were reset, 1 says "1 line and the
            // customer were cleared", and 3 says "3 lines and the customer were cleared".
            _undoToast = App.Toasts.Show("info", "Bill cleared",
                count == 0 ? "The customer and settings were reset."
                : $"{(count == 1 ? "1 line" : $"{count} lines")} and the customer were cleared.",
                "Undo", UndoClear, UndoMs);
        }
        RequestFocus(PosFocusTarget.Search);
    }

    /// <summary>Restores the bill <see cref="ClearBill"/> replaced. Called from the toast's Undo.</summary>
    public void UndoClear()
    {
        // Clearing an already empty bill leaves _undoTill as it was. An earlier cleared till can
        // still come back from its own toast.
        if (_undoTill is null) return;
        // Undo never overwrites a bill the cashier has started since the clear.
        if (!Cart.IsEmpty || Till.CustomerId is not null)
        {
            App.Toasts.Warning("Finish or clear the current bill first.", "Undo");
            return;
        }
        // The saved till object itself comes back, with its lines, customer, sale type and date,
        // and the field is emptied so it is restored only once.
        Till = _undoTill;
        _undoTill = null;
        AfterCartChange();
        SelectedLine = Lines.LastOrDefault();
        RequestFocus(PosFocusTarget.Search);
    }

    // ---- Confirm ----------------------------------------------------------

    [RelayCommand]
    public Task Confirm() => ConfirmAsync();

    public async Task ConfirmAsync()
    {
        // A second F12 during a checkout, or F12 while any dialog is open, is ignored.
        if (IsProcessing || Dialog is not null) return;
        CommitEdits();
        Refusal = null;
        // An empty bill has nothing to save and sets no refusal.
        if (Cart.IsEmpty) return;
        // A sale type that needs a customer opens the picker instead. The checkout does not go on
        // by itself; F12 has to be pressed again.
        if (Till.NeedsCustomer) { await ChooseCustomer(); return; }
        // A bill whose earlier save went unanswered is not sent again until that save's outcome is
        // known.
        if (!SettleUncertainCommit()) return;

        // Answers build up across rounds: a round that asks for an advance or a cheque is repeated
        // with that answer added.
        CheckoutAnswers answers = CheckoutAnswers.None;
        while (true)
        {
            CheckoutResult result;
            LiftResult? lift = null;
            // Set before the call and reset in finally, so the confirm button comes back on every
            // path.
            IsProcessing = true;
            try
            {
                // A bill on a booking is a lifting: the ordinary checkout refuses it.
                if (Cart.BookingId is not null)
                {
                    lift = _backend.Lift(User, Till, answers);
                    // The lift's result is repacked as a CheckoutResult, so the rest of the loop
                    // treats both kinds of sale the same way.
                    result = new CheckoutResult(lift.Decision, lift.Sale, lift.Promise, lift.Cheque);
                }
                else result = _backend.Checkout(User, Till, answers);
            }
            catch (Exception ex) when (ex is DomainException or SqliteException or InvalidOperationException)
            {
                IsProcessing = false;
                Refusal = ex.Message;
                // The commit went out and no answer came back: the sale may be saved, so it is asked
                // about before it can be tried again.
                string? xid = DbErrors.UncertainCommit(ex);
                if (xid is not null)
                {
                    // The uncertain save is remembered with this exact till object.
                    // SettleUncertainCommit checks it only for the same till.
                    _uncertainCommit = (xid, Till);
                    Refusal = "The connection dropped while the sale was being saved, so it may already be saved. "
                        + "F12 asks first before it is tried again.";
                }
                App.Toasts.Error(ex.Message, xid is null ? "Sale not saved" : "Sale may be saved");
                AfterCartChange();
                // Focus goes to the paid box when it shows, since a refused tender is the usual
                // thing to correct.
                RequestFocus(ShowsPaid ? PosFocusTarget.Paid : PosFocusTarget.Search);
                return;
            }
            finally { IsProcessing = false; }

            // A returned sale means it was saved; completion handles the rest, and the loop ends.
            if (result.Sale is { } sale)
            {
                await CompletedAsync(result, sale, lift);
                return;
            }

            // No sale yet: the screen is refreshed from the till before any question is asked.
            AfterCartChange();
            switch (result.Decision)
            {
                case CheckoutDecision.ConfirmAdvance advance:
                    // Declining to keep the extra payment as an advance stops the checkout and
                    // returns the cashier to the paid amount.
                    if (!await ShowAsync<bool>(new AdvanceDialog(advance)))
                    {
                        RequestFocus(PosFocusTarget.Paid);
                        return;
                    }
                    // Accepting adds KeepAsAdvance and runs the checkout again with it.
                    answers = answers with { KeepAsAdvance = true };
                    continue;

                case CheckoutDecision.AskCheque ask:
                    // The cheque dialog gets the backend's today for its date checks. A cancelled
                    // dialog stops the checkout.
                    ChequeDetails? cheque = await ShowAsync<ChequeDetails?>(new ChequeDialog(ask, _backend.Today));
                    if (cheque is null) { RequestFocus(PosFocusTarget.Paid); return; }
                    answers = answers with { Cheque = cheque };
                    continue;

                // Any other decision ends the attempt without a sale and without setting a refusal
                // here.
                default:
                    return;
            }
        }
    }

    /// <summary>
    /// Before this bill is saved again after a commit that went unanswered: asks whether that commit
    /// went through. False stops the checkout.
    /// </summary>
    private bool SettleUncertainCommit()
    {
        // Nothing to settle when no save is pending, or when the pending one belongs to another
        // till, such as one replaced by ClearBill.
        if (_uncertainCommit is not { } uncertain || !ReferenceEquals(uncertain.Till, Till)) return true;
        // Null means the outcome cannot be told yet; it is also null while the backend is closed.
        bool? saved = _backend.IsOpen ? _backend.SaveOutcome(uncertain.Xid) : null;
        if (saved is null)
        {
            Refusal = "Whether the last try was saved cannot be told yet. Try again once the connection is back.";
            return false;
        }
        _uncertainCommit = null;
        // The earlier save did not go through, so this checkout may go ahead.
        if (saved == false) return true;
        // The earlier save went through: saving again would record the sale twice, so the checkout
        // is stopped and the invoice number re-read.
        Refusal = "This bill was saved before the connection dropped: it is in the sales history. Clear it (Esc) rather than save it twice.";
        App.Toasts.Warning(Refusal, "Already saved");
        ReadNextInvoice();
        return false;
    }

    private async Task CompletedAsync(CheckoutResult result, Sale sale, LiftResult? lift)
    {
        // The till is reset before any printing or dialog, so the next bill can start straight
        // after.
        Till.AfterSale();
        SelectedLine = null;
        BookingOffer = null;
        AfterCartChange();
        ReadNextInvoice();

        ReceiptBalances? balances = null;
        if (sale.CustomerId is { } customerId)
        {
            // Balances are read only for a named customer. A failed read is logged and the receipt
            // prints without them.
            try { balances = _backend.ReceiptBalances(customerId, sale.Id); }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Reading the receipt balances", ex); }
        }

        // What the checkout left to file: the promise for what is still owed, and the cheque. What
        // could not be filed is kept on the follow-up list to be tried again.
        List<string> followUps = [];
        // followUps lists what was filed, and pending lists what failed; both are shown in the
        // completed dialog.
        List<string> pending = [];
        if (result.Promise is { } promise)
        {
            // The promise covers what is still owed. A failure keeps it in _followUps with the
            // error and the time, so it can be filed again later.
            try { _backend.FilePromise(User, promise); followUps.Add($"Promise of {Fmt.Money(promise.Amount)} filed for {Fmt.Date(promise.DueDate)}"); }
            catch (Exception ex) when (ex is DomainException or SqliteException or InvalidOperationException)
            {
                pending.Add($"The promise was not filed: {ex.Message}");
                _followUps.Add(PosFollowUps.ForPromise(sale, promise, sale.CustomerName ?? string.Empty, ex.Message, Now));
            }
        }
        if (result.Cheque is { } cheque)
        {
            // A cheque that fails to file is kept in the follow-ups the same way.
            try { _backend.FileCheque(User, cheque); followUps.Add($"Cheque {cheque.ChequeNumber} for {Fmt.Money(cheque.Amount)} filed in the Cheque Register"); }
            catch (Exception ex) when (ex is DomainException or SqliteException or InvalidOperationException)
            {
                pending.Add($"The cheque was not filed: {ex.Message}");
                _followUps.Add(PosFollowUps.ForCheque(sale, cheque, ex.Message, Now));
            }
        }

        PosDialog<bool> dialog;
        ReceiptPrint print;
        // Only a lifting whose result names a booking ends on a gate pass.
        if (lift is { Booking: { } booking })
        {
            // A lifting ends on the gate pass, printed from what the booking has left after it.
            GatePassData? pass = null;
            try { pass = _printing.Data().GatePass(booking.Id, sale); }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Reading the gate pass", ex); }
            // If the gate pass data could not be read, the ordinary sale receipt is printed
            // instead.
            print = pass is not null
                ? ReceiptPrint.ForGatePass(_printing, App.Toasts, pass)
                : ReceiptPrint.ForSale(_printing, App.Toasts, sale, balances, isReprint: false);
            dialog = new GatePassDialog(sale, lift.Lifting, booking, followUps, pending, print, Fmt.CurrencySymbol);
        }
        else
        {
            print = ReceiptPrint.ForSale(_printing, App.Toasts, sale, balances, isReprint: false);
            dialog = new CompletedSaleDialog(sale, balances, followUps, pending, print);
        }
        // Printing is started before the dialog is awaited, so it does not wait for the dialog to close.
        print.OpenAsync();
        // The result from the dialog is not used; this only waits for it to close.
        await ShowAsync<bool>(dialog);

        RequestFocus(PosFocusTarget.Search);
    }

    // ---- Follow-ups -------------------------------------------------------

    /// <summary>The cheques and payment dates still to file: Try again files through the backend, Remove takes it off.</summary>
    [RelayCommand]
    public async Task ShowFollowUps()
    {
        CommitEdits();
        FollowUpsDialog dialog = new(_followUps);
        // Try again files the cheque if the item has one, otherwise its promise. The item leaves
        // the list only when filing succeeds.
        dialog.RetryRequested += (_, item) =>
        {
            try
            {
                if (item.Cheque is { } cheque) _backend.FileCheque(User, cheque);
                else if (item.Promise is { } promise) _backend.FilePromise(User, promise);
                _followUps.Remove(item);
                App.Toasts.Success(item.Title, "Filed");
            }
            catch (Exception ex) when (ex is DomainException or SqliteException or InvalidOperationException)
            {
                App.Toasts.Error(ex.Message, "Not filed");
            }
        };
        // Remove drops the item without filing it.
        dialog.RemoveRequested += (_, item) => _followUps.Remove(item);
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

    /// <summary>One key, after <see cref="PosKeyMap.Resolve"/> has routed it.</summary>
    public async Task ExecuteAsync(PosKeyAction action, PosFocusZone zone = PosFocusZone.Search, bool scannerBurst = false)
    {
        // Each routed action does one thing here. Field-focus actions only ask the view to move
        // focus, and bill actions call the same methods as the buttons.
        switch (action)
        {
            case PosKeyAction.FocusSearch:
                CommitEdits();
                RequestFocus(PosFocusTarget.Search);
                break;
            case PosKeyAction.SubmitSearch:
                await SubmitSearchAsync(scannerBurst);
                break;
            case PosKeyAction.ClearSearch:
                SearchText = string.Empty;
                break;
            case PosKeyAction.CloseResults:
                ResultsOpen = false;
                break;
            case PosKeyAction.ResultUp:
            case PosKeyAction.ResultDown:
                // The highlight moves by one and is clamped to the list: up from index 0 stays at
                // 0. With no results it clamps to 0, but HighlightedResult stays null.
                HighlightResult(Math.Clamp(_resultIndex + (action == PosKeyAction.ResultUp ? -1 : 1), 0, Math.Max(0, Results.Count - 1)));
                break;
            case PosKeyAction.LineUp:
            case PosKeyAction.LineDown:
            case PosKeyAction.LinePageUp:
            case PosKeyAction.LinePageDown:
            case PosKeyAction.LineFirst:
            case PosKeyAction.LineLast:
                // With a selection, ±Lines.Count pushes the index past either end, so the clamp in
                // MoveSelection lands on the first or last row.
                MoveSelection(action switch
                {
                    PosKeyAction.LineUp => -1,
                    PosKeyAction.LineDown => 1,
                    PosKeyAction.LinePageUp => -LinesPerPage,
                    PosKeyAction.LinePageDown => LinesPerPage,
                    PosKeyAction.LineFirst => -Lines.Count,
                    _ => Lines.Count,
                });
                // If the cashier was editing a cell, the same column keeps focus on the newly
                // selected row.
                if (zone is PosFocusZone.LineQty or PosFocusZone.LinePrice or PosFocusZone.LineDiscount)
                {
                    RequestFocus(zone == PosFocusZone.LineQty ? PosFocusTarget.LineQty
                        : zone == PosFocusZone.LinePrice ? PosFocusTarget.LinePrice
                        : PosFocusTarget.LineDiscount);
                }
                break;
            case PosKeyAction.LineQty:
            case PosKeyAction.LinePrice:
            case PosKeyAction.LineDiscount:
                CommitEdits();
                if (Lines.Count == 0) { App.Toasts.Info("Add a product first (F2).", "Bill"); break; }
                // With no row selected, a field key edits the last row.
                SelectedLine ??= Lines.Last();
                RequestFocus(action switch
                {
                    PosKeyAction.LineQty => PosFocusTarget.LineQty,
                    PosKeyAction.LinePrice => PosFocusTarget.LinePrice,
                    _ => PosFocusTarget.LineDiscount,
                });
                break;
            case PosKeyAction.QtyPlus:
                StepBy(SelectedLine, 1);
                break;
            case PosKeyAction.QtyMinus:
                StepBy(SelectedLine, -1);
                break;
            case PosKeyAction.RemoveLine:
                RemoveLine(SelectedLine);
                break;
            case PosKeyAction.ToggleDiscountMode:
                // In a line's discount cell the key switches that line between percent and amount;
                // anywhere else it switches the bill discount.
                if (zone == PosFocusZone.LineDiscount) SelectedLine?.ToggleDiscountMode();
                else ToggleBillPercent();
                break;
            case PosKeyAction.BillDiscount:
                RequestFocus(PosFocusTarget.BillDiscount);
                break;
            case PosKeyAction.Customer:
                await ChooseCustomer();
                break;
            case PosKeyAction.QuickAddCustomer:
                await QuickAddCustomer();
                break;
            case PosKeyAction.WalkIn:
                WalkIn();
                break;
            case PosKeyAction.Hold:
                await Hold();
                break;
            case PosKeyAction.HeldBills:
                await HeldBills();
                break;
            case PosKeyAction.ClearBill:
                ClearBill();
                break;
            case PosKeyAction.Undo:
                Undo();
                break;
            case PosKeyAction.LiftFromBooking:
                await LiftFromBooking();
                break;
            case PosKeyAction.SaleDate:
                RequestFocus(PosFocusTarget.SaleDate);
                break;
            case PosKeyAction.BackToToday:
                // Goes through the BackDate setter with null, so the till is told and the screen
                // refreshes.
                BackDate = null;
                RequestFocus(PosFocusTarget.Search);
                break;
            case PosKeyAction.DueDate:
                RequestFocus(PosFocusTarget.DueDate);
                break;
            case PosKeyAction.DuePlusDay:
            case PosKeyAction.DuePlusWeek:
                // Steps from the current due date, or from today when none is set. Example: no due
                // date and the week key gives today plus 7 days. The till may still refuse the
                // result.
                SetDue((Till.DueDate ?? DateOnly.FromDateTime(Now)).AddDays(action == PosKeyAction.DuePlusDay ? 1 : 7));
                break;
            case PosKeyAction.ReceivedBy:
                RequestFocus(PosFocusTarget.ReceivedBy);
                break;
            case PosKeyAction.PaymentMethod:
                RequestFocus(PosFocusTarget.PaymentMethod);
                break;
            case >= PosKeyAction.PickMethod1 and <= PosKeyAction.PickMethod6:
                // The method keys are taken as an offset from PickMethod1, so PickMethod3 gives
                // index 2, the third chip.
                int index = action - PosKeyAction.PickMethod1;
                // A key past the number of offered methods, for example when cheques are off, does
                // nothing.
                if (index < Methods.Count)
                {
                    PickMethod(Methods[index].Method);
                    RequestFocus(PosFocusTarget.PaymentMethod);
                }
                break;
            case PosKeyAction.Credit:
                SwitchSaleType("Credit", fromKeyboard: true);
                break;
            case PosKeyAction.Partial:
                SwitchSaleType("Partial", fromKeyboard: true);
                break;
            case PosKeyAction.Cash:
                SwitchSaleType("Cash", fromKeyboard: true);
                break;
            case PosKeyAction.Paid:
                RequestFocus(PosFocusTarget.Paid);
                break;
            case PosKeyAction.LeaveField:
                CommitEdits();
                RequestFocus(PosFocusTarget.Search);
                break;
            case PosKeyAction.Confirm:
                await ConfirmAsync();
                break;
            case PosKeyAction.Help:
                await ShowAsync<bool>(new ShortcutHelpDialog());
                break;
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // HasSelectedLine is computed from SelectedLine, so it is raised whenever SelectedLine
        // changes.
        if (e.PropertyName == nameof(SelectedLine)) base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasSelectedLine)));
    }
}
