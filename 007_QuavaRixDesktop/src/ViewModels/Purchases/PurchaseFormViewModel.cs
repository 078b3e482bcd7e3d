using System.Collections.ObjectModel;

using QuavaRix.Core;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Settings;
using QuavaRix.Desktop.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// The stage of a purchase bill: supplier, what was bought, and how it was paid.
/// </summary>
/// <remarks>
/// <list type="number">
/// <item>
/// <description>
/// <b>The type decides the rest of it.</b> Choosing a type card hands the
/// invoice total to <see cref="PurchaseFormRules.OnTypeChanged"/>, which may
/// rewrite the paid box, the payment mode and the chosen account. Exactly one
/// of the three type cards is selected at a time.
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Only filled rows are counted.</b> A trailing blank line must not add a Rs. 0
/// row to the bill. The footer and the breakdown both read filled rows only, so
/// the count and the total can never disagree about which lines they mean.
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>A supplier's balance goes into the summary.</b> The advance panel is
/// computed in front of the user rather than after saving.
/// </description>
/// </item>
/// </list>
/// <para>
/// <b>Numbers, not text, cross into the form.</b> <see cref="BuildForm"/> reads
/// one amount and sends it as a <see cref="decimal"/> — <see cref="PaidText"/>
/// exists only to round-trip the input.
/// </para>
/// </remarks>
public sealed partial class PurchaseFormViewModel : ObservableObject
{
    public const bool CountsOnlyPickedRows = true;

    private readonly PurchasesBackend _backend;
    private readonly AppServices _app;
    private readonly IDialogHost _host;
    private readonly Func<SignedInUser> _user;

    private bool _dirty;
    private DateTime _purchaseDate;
    private string _invoiceNumber;

    /// <summary>A purchase prefill was handed in.</summary>
    public bool IsPrefilled { get; }

    public PurchaseFormViewModel(
        PurchasesBackend backend,
        AppServices app,
        IDialogHost host,
        Func<SignedInUser> user,
        ShopSettings settings,
        Product? prefill = null,
        decimal prefillQuantity = 1m)
    {
        _backend = backend;
        _app = app;
        _host = host;
        _user = user;
        _invoiceNumber = backend.NewInvoiceNumber();
        Today = backend.Today;
        _purchaseDate = backend.Now;
        OffersShop = settings.WholesaleEnabled;

        Account = new AccountField(
            settings.AutoPostToAccounts,
            backend.Accounts,
            backend.DefaultAccountFor,
            d => host.ShowAsync<BankAccount>(d));
        // The account field has to learn the starting payment mode ("Cash") now, because
        // OnPaymentModeChanged only fires on later changes.
        Account.SetMethod(PaymentMode);

        TypeCards =
        [
            new TypeCard(PurchaseType.Paid, "wallet", "success", "Paid at purchase, in full or in part"),
            new TypeCard(PurchaseType.Due, "credit-card", "warning", "Payment due to supplier"),
            new TypeCard(PurchaseType.Advance, "bookmark", "info", "Stock on delivery"),
        ];
        // The form opens as Paid; this matches the default of Type, since the first card is the
        // Paid one.
        TypeCards[0].IsSelected = true;

        var first = new PurchaseLineViewModel(this);
        Lines.Add(first);
        if (prefill != null)
        {
            IsPrefilled = true;
            first.Pick(prefill, prefillQuantity);
        }

        // The handler is hooked after the first line is added and picked, so building the form
        // raises no extra recalculation; the explicit Recalculate that follows prices a prefilled
        // row.
        Lines.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasLines)); Recalculate(); };
        Recalculate();

        // A prefill pre-fills the cart; it does not make the empty form dirty.
        _dirty = false;
    }

    public string InvoiceNumber
    {
        get => _invoiceNumber;
        private set => SetProperty(ref _invoiceNumber, value);
    }

    public DateOnly Today { get; }

    /// <summary>Whether buying from a wholesale shop is offered.</summary>
    public bool OffersShop { get; }

    public ErrorBag Errors { get; } = new();

    /// <summary>
    /// The date bounds are recomputed from Today on every read; each is midnight of that day as a
    /// DateTime so the picker can bind to it.
    /// </summary>
    public DateTime DateFirst => PurchaseFormRules.PurchaseDateRange(Today).Item1.ToDateTime(TimeOnly.MinValue);

    public DateTime DateLast => PurchaseFormRules.PurchaseDateRange(Today).Item2.ToDateTime(TimeOnly.MinValue);

    public DateTime ExpiryFirst => PurchaseFormRules.ExpiryDateRange(Today).Item1.ToDateTime(TimeOnly.MinValue);

    public DateTime ExpiryLast => PurchaseFormRules.ExpiryDateRange(Today).Item2.ToDateTime(TimeOnly.MinValue);

    /// <summary>The bill date; a cleared picker leaves the old value standing.</summary>
    public DateTime? PurchaseDate
    {
        get => _purchaseDate;
        set
        {
            // A cleared picker (null) or the same calendar day changes nothing, so neither raises
            // a notification nor marks the form dirty. Only the date part is stored.
            if (value is not { } d || d.Date == _purchaseDate.Date)
            {
                return;
            }
            _purchaseDate = d.Date;
            OnPropertyChanged();
            Touched();
        }
    }

    public IReadOnlyList<string> PaymentModes => PurchaseFormRules.PaymentModes;

    public AccountField Account { get; }

    public string PrefillWarning =>
        "This quantity is for purchasing your in-stock item — it is the figure entered when the product was created, not a count of the shelf. Enter what you actually bought on this bill. If part of it was already sold by hand, correct the shelf figure afterwards from Inventory.";

    public string AdjustmentsHint =>
        "Discount and taxes are entered on each item row above. In Rs. they apply to the whole line, not to each unit.";

    // ---- type cards ----------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdvance), nameof(PaidLabel), nameof(PaidHelper), nameof(SaveLabel), nameof(SaveIcon), nameof(BalanceLabel))]
    private PurchaseType _type;

    public IReadOnlyList<TypeCard> TypeCards { get; }

    public bool IsAdvance => Type == PurchaseType.Advance;

    public string AdvanceBanner =>
        "Advance Booking: Stock will NOT be updated until you confirm delivery. Supplier balance is recorded immediately.";

    [RelayCommand]
    public void SelectType(TypeCard? card)
    {
        if (card == null)
        {
            return;
        }

        Type = card.Type;
        // Exactly one card stays selected: the one whose type matches the pick.
        foreach (TypeCard c in TypeCards)
        {
            c.IsSelected = c.Type == card.Type;
        }

        // The type change is judged against the current total before Recalculate runs, and may
        // rewrite the paid box, the payment mode and the chosen account. Each of these is only
        // overwritten when the rules return a value for it.
        PurchaseTypeChange reset = PurchaseFormRules.OnTypeChanged(card.Type, Summary.Total);
        if (reset.PaidText != null)
        {
            PaidText = reset.PaidText;
        }
        if (reset.PaymentMode != null)
        {
            PaymentMode = reset.PaymentMode;
        }
        if (reset.ClearAccount)
        {
            Account.ChosenId = null;
        }
        Recalculate();
    }

    // ---- lines ---------------------------------------------------------------

    public ObservableCollection<PurchaseLineViewModel> Lines { get; } = [];

    public bool HasLines => Lines.Count > 0;

    [RelayCommand]
    public void AddLine()
    {
        Lines.Add(new PurchaseLineViewModel(this));
        Touched();
    }

    public void Remove(PurchaseLineViewModel line)
    {
        Lines.Remove(line);
        Touched();
    }

    [ObservableProperty]
    private string _paymentMode = "Cash";

    partial void OnPaymentModeChanged(string value)
    {
        Account.SetMethod(value);
        Touched();
    }

    [ObservableProperty]
    private string _paidText = string.Empty;

    partial void OnPaidTextChanged(string value)
    {
        Touched();
        Recalculate();
    }

    [ObservableProperty]
    private string _supplierBillText = string.Empty;

    partial void OnSupplierBillTextChanged(string value)
    {
        Touched();
    }

    [ObservableProperty]
    private string _notesText = string.Empty;

    partial void OnNotesTextChanged(string value)
    {
        Touched();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSupplier), nameof(SupplierName), nameof(SupplierPhone))]
    private Supplier? _supplier;

    partial void OnSupplierChanged(Supplier? value)
    {
        Touched();
        Recalculate();
    }

    public bool HasSupplier => Supplier is not null;

    public string? SupplierName => Supplier?.CompanyName;

    public string? SupplierPhone => Supplier?.Phone;

    [RelayCommand]
    public async Task PickSupplier()
    {
        var chosen = await _host.ShowAsync<Supplier>(new SupplierPickerDialog(_backend.Suppliers));
        if (chosen == null)
        {
            return;
        }

        Supplier = chosen;
        // Picking a supplier clears every error in the bag, not just a supplier error.
        Errors.Clear();
    }

    [RelayCommand]
    private void ClearSupplier()
    {
        // Everything typed stands; only the link is dropped.
        Supplier = null;
    }

    /// <summary>Buys from a wholesale shop, as the supplier that already is it.</summary>
    [RelayCommand]
    public async Task BuyFromShop()
    {
        // A failure while loading shops is shown as a toast and stops the flow before any dialog
        // opens.
        IReadOnlyList<Shop> shops;
        try
        {
            shops = _backend.Shops();
        }
        catch (InvalidOperationException ex)
        {
            _app.Toasts.Error(ex.Message, "Something went wrong");
            return;
        }

        if (shops.Count == 0)
        {
            _app.Toasts.Info("No shops yet — add one on the Wholesale screen.", "Buying from a shop");
            return;
        }
        Shop? pickedShop = await _host.ShowAsync<Shop>(new ShopPickerDialog(shops));
        if (pickedShop == null)
        {
            return;
        }

        try
        {
            // When the shop has no matching supplier, the current supplier and errors are left as
            // they were.
            Supplier? shopSupplier = _backend.SupplierForShop(_user(), pickedShop.Id);
            if (shopSupplier != null)
            {
                Supplier = shopSupplier;
                Errors.Clear();
            }
        }
        catch (Exception ex) when (
            ex is DomainException or InvalidOperationException or SqliteException)
        {
            _app.Toasts.Error(ex.Message, "Something went wrong");
        }
    }

    // ---- totals --------------------------------------------------------------

    [ObservableProperty]
    private PurchaseSummary _summary = PurchaseCalculator.Summarise([], 0m);

    /// <summary>Every breakdown property that reads <see cref="Summary"/>.</summary>
    private static readonly string[] SummaryProperties =
    [
        nameof(SubtotalText), nameof(ShowsDiscount), nameof(DiscountText),
        nameof(ShowsSaleTax), nameof(SaleTaxText), nameof(ShowsIncomeTax),
        nameof(IncomeTaxText), nameof(AnyAdjustments), nameof(GrandTotalText),
        nameof(ShowsBalanceDue), nameof(BalanceText), nameof(ShowsFullyPaid),
        nameof(ShowsAdvancePanel), nameof(AdvanceHeldText), nameof(AdvanceUsedText),
        nameof(AdvanceLeftText), nameof(ShowsShortfall), nameof(ShortfallText),
        nameof(WarnsPayingToo), nameof(PayingTooText), nameof(ShowsOverpaid),
        nameof(OverpaidText), nameof(FooterText),
    ];

    /// <summary>Rebuilt on every change, so the numbers always match what would be saved.</summary>
    partial void OnSummaryChanged(PurchaseSummary value)
    {
        // Summary is replaced as a whole on each recalculation, so every dependent text and flag
        // is re-announced here; a new property that reads Summary must be added to
        // SummaryProperties or it will show stale figures.
        foreach (string name in SummaryProperties)
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Amounts are shown without a sign, so a negative figure reads as its magnitude.
    /// </summary>
    public string SubtotalText => Rs.Whole(Math.Abs(Summary.Subtotal));

    public bool ShowsDiscount => Summary.Discount > 0m;

    public string DiscountText => Rs.Whole(Math.Abs(Summary.Discount));

    public bool ShowsSaleTax => Summary.SaleTax > 0m;

    public string SaleTaxText => Rs.Whole(Math.Abs(Summary.SaleTax));

    public bool ShowsIncomeTax => Summary.IncomeTax > 0m;

    public string IncomeTaxText => Rs.Whole(Math.Abs(Summary.IncomeTax));

    public bool AnyAdjustments => Summary.AnyAdjustments;

    /// <summary>The headline</summary>
    public string GrandTotalText => Rs.Whole(Math.Abs(Summary.Total));

    public string PaidLabel => PurchaseFormRules.PaidFieldLabel(Type);

    public string? PaidHelper =>
        IsAdvance
            ? "Optional advance to supplier"
            : Type == PurchaseType.Paid
                ? "Leave empty when paid in full. Type what was paid now: the rest goes to the supplier's khata."
                : null;

    public bool ShowsBalanceDue => Summary.ShowsBalanceDue;

    public string BalanceLabel => PurchaseSummary.BalanceLabel(Type);

    /// <summary>
    /// Unlike the breakdown lines above, the balance and advance figures are formatted with their
    /// sign.
    /// </summary>
    public string BalanceText => Rs.Whole(Summary.Balance);

    public bool ShowsFullyPaid => Summary.ShowsFullyPaid;

    public bool ShowsAdvancePanel => Summary.ShowsAdvancePanel;

    public string AdvanceHeldText => Rs.Whole(Summary.AdvanceHeld);

    public string AdvanceUsedText => Rs.Whole(Summary.AdvanceUsedHere);

    public string AdvanceLeftText => Rs.Whole(Summary.AdvanceLeftAfter);

    public bool ShowsShortfall => Summary.ShowsShortfall;

    public string ShortfallText =>
        $"The advance does not cover the whole bill — {Rs.Whole(Summary.AdvanceShortfall)} goes on the khata.";

    public bool WarnsPayingToo => Summary.WarnsPayingToo;

    public string PayingTooText => $"You are also paying {Rs.Whole(Summary.Paid)} today. Leave it at 0 to use the advance alone.";

    public bool ShowsOverpaid => Summary.ShowsOverpaid;

    public string OverpaidText => Rs.Whole(Summary.Overpaid);

    public string FooterText
    {
        get
        {
            int count = Lines.Count(l => l.HasProduct);
            // Example: one filled row of Rs. 500 shows "1 item · Total: Rs. 500"; any other count
            // takes the plural.
            return $"{count} item{(count != 1 ? "s" : string.Empty)} · " + $"Total: {Rs.Whole(Summary.Total)}";
        }
    }

    // ---- labels --------------------------------------------------------------

    public string SaveLabel => PurchaseFormRules.SaveLabel(Type);

    /// <summary>A receipt versus a marker — the same button, so the difference has to be carried by the icon too.</summary>
    public string SaveIcon => IsAdvance ? "bookmark" : "save";

    // ---- busy ----------------------------------------------------------------

    /// <summary>The no-double-save guard.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isSaving;

    public bool IsIdle => !IsSaving;


    // ---- dirty ---------------------------------------------------------------

    public bool IsDirty
    {
        get
        {
            // Anything that moved under the cursor makes the screen worth guarding.
            if (_dirty || HasSupplier)
            {
                return true;
            }
            // Lines report their own edits, so a row change makes the form dirty without calling
            // Touched.
            return Lines.Any(l => l.IsTouched);
        }
    }

    internal void Touched()
    {
        // Touched only ever sets the flag; nothing in this class clears it again apart from the
        // constructor.
        _dirty = true;
        OnPropertyChanged(nameof(IsDirty));
    }

    // ---- calculation ---------------------------------------------------------

    /// <summary>Reprices everything. Filled rows only — that is the whole point of the rule.</summary>
    internal void Recalculate()
    {
        // Rows without a product are dropped here, so a trailing blank line never adds a Rs. 0
        // row; FooterText counts by the same HasProduct test, which keeps the count and the total
        // about the same lines.
        List<PurchaseFormLine> computed =
            Lines.Where(l => l.HasProduct).Select(l => l.ToFormLine()).ToList();

        // The paid figure depends on the type and on whether the box was left blank, not only on
        // the typed number, so the pre-payment total is summarised first with nothing paid and
        // handed in. Blank and "0" are told apart by the IsBlank flag.
        decimal paid = PurchaseFormRules.PaidOf(
            Type, PurchaseFormRules.ParseAmount(PaidText), !DartText.IsBlank(PaidText),
            PurchaseCalculator.Summarise(computed, 0m).Total);

        // Supplier?.Balance is passed so the advance panel (held, used here, left after,
        // shortfall) is worked out before saving; with no supplier picked there is no balance to
        // draw on.
        Summary = PurchaseCalculator.Summarise(computed, paid, Supplier?.Balance);
        OnPropertyChanged(nameof(FooterText));
    }

    // ---- search --------------------------------------------------------------

    internal IReadOnlyList<Product> Search(string text) => _backend.SearchProducts(text);

    // ---- save ----------------------------------------------------------------

    /// <summary>The receipt, or <see langword="null"/> when it could not be saved.</summary>
    public PurchaseRecorded? Save()
    {
        // A second call while a save is in progress returns null without touching the errors or
        // the backend; IsSaving is reset in finally, so a thrown save never leaves the button
        // locked.
        if (IsSaving)
        {
            return null;
        }
        Errors.Clear();
        IsSaving = true;
        try
        {
            return _backend.Record(_user(), BuildForm());
        }
        catch (DomainException ex)
        {
            // A field-specific failure is also pinned to that field in Errors, in addition to the
            // toast.
            if (ex.Field is { } field)
            {
                Errors.Set(field, ex.Message);
            }
            // Only this error code gets a fresh invoice number, so the next save attempt does not
            // hit the same clash; the user still sees the toast and must save again.
            if (ex.Code == "invoice_number_taken")
            {
                InvoiceNumber = _backend.NewInvoiceNumber();
            }
            _app.Toasts.Error(ex.Message, "Purchase not saved");
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            _app.Toasts.Error(ex.Message, "Purchase not saved");
            return null;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>Every filled row becomes a line — the form never writes product fields.</summary>
    public PurchaseForm BuildForm()
    {
        // SavedLines is wider than the rows Recalculate prices: it also keeps a row whose search
        // box has text but no product, so the save reports that row's own error instead of an
        // empty bill.
        var lines = SavedLines()
            .Select(l => l.ToFormLine())
            .ToList();
        return new PurchaseForm(
            Supplier?.Id,
            Type,
            _purchaseDate,
            lines,
            PaymentMode,
            Account.ChosenId,
            PurchaseFormRules.ParseAmount(PaidText),
            InvoiceNumber,
            SupplierBillText,
            NotesText,
            !DartText.IsBlank(PaidText));
    }

    /// <summary>Filled rows, plus a still-empty line that was picked against — a chosen product with a typo'd quantity should surface as the right error, not as "no lines".</summary>
    private IEnumerable<PurchaseLineViewModel> SavedLines() =>
        Lines.Where(l => l.HasProduct || !DartText.IsBlank(l.SearchText));
}

/// <summary>
/// One of the three type cards, shaped for display.
/// </summary>
public sealed partial class TypeCard(PurchaseType type, string icon, string tone, string hint) : ObservableObject
{
    public PurchaseType Type { get; } = type;

    /// <summary>The name for the glyph, e.g. <c>wallet</c>, <c>credit-card</c>, <c>bookmark</c>.</summary>
    public string Icon { get; } = icon;

    /// <summary>The tone the glyph's panel uses — <c>success</c>, <c>warning</c>, or <c>info</c>.</summary>
    public string Tone { get; } = tone;

    public string Hint { get; } = hint;

    public string Name => Type switch
    {
        PurchaseType.Advance => "Advance Booking",
        PurchaseType.Due => "Due",
        _ => "Paid",
    };

    [ObservableProperty]
    private bool _isSelected;
}
