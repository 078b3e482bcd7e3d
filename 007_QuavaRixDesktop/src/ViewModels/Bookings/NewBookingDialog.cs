using System.Collections.ObjectModel;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Bookings;

/// <summary>
/// Taking a BOOKING, as a page form.
///
/// A booking is a promise of goods at a RATE LOCKED TODAY for a season that is
/// months away, and part of the money usually is taken now. The dialog asks for
/// the customer, the goods, and the advance; and says, as the rate is entered,
/// what the booking is worth and what the advance covers.
///
/// A cheque advance goes into the cheque register and names no account; any
/// other method names the account the money goes into.
/// </summary>
public sealed partial class NewBookingDialog : PageDialog<bool>
{
    private readonly Func<BookingForm, IReadOnlyList<BookingDialogLine>, Task<bool>> _take;
    private readonly string _symbol;

    public NewBookingDialog(
        IReadOnlyList<Customer> customers,
        IReadOnlyList<Product> products,
        IReadOnlyList<string> methods,
        AccountChoice account,
        string symbol,
        Func<BookingForm, IReadOnlyList<BookingDialogLine>, Task<bool>> take)
    {
        _symbol = symbol;
        Customer = new(
            "Customer *", "user",
            customers.Select(c => (
                (object)c,
                BookingFormRules.CustomerCaption(c, symbol),
                c.Name + " " + (c.Phone ?? string.Empty))),
            8);
        Item = new(
            "Add an item", "package",
            products.Select(p => (
                (object)p,
                BookingFormRules.ProductCaption(p),
                p.Name + " " + (p.Company ?? string.Empty))),
            8);

        // Picking an item adds it at once; there is no separate add button.
        Item.Picked += (_, _) => AddPicked();

        Methods = methods;
        Account = account;
        _take = take;
    }

    /// <summary>The customer the goods are promised to. Required.</summary>
    public SearchPick Customer { get; }

    /// <summary>The goods the booking covers.</summary>
    public SearchPick Item { get; }

    /// <summary>The shop's money methods, exactly as the shop has them.</summary>
    public IReadOnlyList<string> Methods { get; }

    /// <summary>Where money taken into an account is deposited.</summary>
    public AccountChoice Account { get; }

    /// <summary>The goods the booking will cover.</summary>
    public ObservableCollection<BookingLineRow> Lines { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Advance), nameof(TakesMoney), nameof(MoneyHint), nameof(TotalText))]
    private string _advanceText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TakesCheque), nameof(ShowsAccount))]
    private string _method = "Cash";

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private string _chequeNumber = string.Empty;

    [ObservableProperty]
    private string _chequeBank = string.Empty;

    [ObservableProperty]
    private DateTime? _chequeDate;

    public override string Title => "New Booking";
    public override string Subtitle => "The rate is locked on the day the money is paid";
    public override string Icon => "calendar-check";

    public override double Width => 760;

    public override string SubmitLabel => "Take Booking";

    public string EmptyLinesHint =>
        "Add the goods this booking covers. The rate you enter is locked for the whole season.";

    public bool HasLines => Lines.Count > 0;

    /// <summary>The advance being taken, as the clerk typed it.</summary>
    public decimal Advance => BookingFormRules.ParseNumber(AdvanceText);

    public decimal Total => BookingFormRules.Total(Lines.Select(l => l.Line));

    public string TotalText => "Booking value  " + Fmt.Money(Total, _symbol);

    /// <summary>What the money now covers, spelled out.</summary>
    public string MoneyHint => BookingFormRules.MoneyHint(Total, Advance, _symbol);

    /// <summary>True when part of the booking value is still owed against it.</summary>
    public bool MoneyHintIsShort => BookingFormRules.Shortfall(Total, Advance) > 0.009m;

    public bool TakesMoney => BookingFormRules.TakesMoney(Advance);
    public bool TakesCheque => Method == "Cheque";
    public bool ShowsAccount => !TakesCheque;
    public string ChequeNote =>
        "The cheque goes into the Cheque Register. The booking holds this advance, " +
        "and the khata moves, when it clears.";

    public string AdvanceLabel => "Advance taken (" + _symbol + ")";

    /// <summary>
    /// MoneyHintIsShort is raised by hand because the generated notification list for the advance
    /// does not include it.
    /// </summary>
    partial void OnAdvanceTextChanged(string value) =>
        OnPropertyChanged(nameof(MoneyHintIsShort));

    /// <summary>
    /// Keeps the account picker in step with the chosen money method so it reports the right
    /// account.
    /// </summary>
    partial void OnMethodChanged(string value) => Account.Method = value;

    private void AddPicked()
    {
        // Duplicate products are not added again; the pick is still cleared below so the search
        // box is ready for the next item.
        if (Item.Selected is Product product &&
            BookingFormRules.CanAdd(Lines.Select(l => l.Line), product.Id))
        {
            // Each row gets Totals as a callback so editing its quantity or rate refreshes the
            // booking value and hint.
            Lines.Add(new BookingLineRow(product, _symbol, Totals));
            Totals();
        }

        if (Item.Selected is not null)
        {
            Item.Clear();
        }
    }

    [RelayCommand]
    private void Remove(BookingLineRow? row)
    {
        if (row is not null && Lines.Remove(row))
        {
            Totals();
        }
    }

    private void Totals()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(MoneyHint));
        OnPropertyChanged(nameof(MoneyHintIsShort));
        OnPropertyChanged(nameof(HasLines));
    }

    public override async void Submit()
    {
        // Guards against a second submit while one is in flight or after the dialog has completed,
        // since Submit is async void and can be re-entered.
        if (IsBusy || IsDone)
        {
            return;
        }

        // Checks for a customer and at least one valid line before anything is built; a refusal
        // message stops the submit here.
        FormError = BookingFormRules.Refusal(
            (Customer.Selected as Customer)?.Id, Lines.Select(l => l.Line).ToList());
        if (FormError is not null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var lines = Lines.Select(l => l.Line).ToList();
            // A cheque is built only when the method is Cheque and an advance is actually taken;
            // with no money there is nothing to register, so the form carries no cheque.
            ChequeDetailsInput? cheque = !TakesCheque || !TakesMoney
                ? null
                : new ChequeDetailsInput(
                    ChequeNumber,
                    ChequeBank,
                    ChequeDate is { } date ? DateOnly.FromDateTime(date) : null,
                    null);

            var form = new BookingForm(
                CustomerId: ((Customer)Customer.Selected!).Id,
                Lines: [.. lines.Select(l => new BookingFormLine(l.Product.Id, l.Quantity, l.Rate, null))],
                Advance: Advance,
                PaymentMode: Method,
                ChosenAccountId: TakesCheque ? (long?)null : Account.Reported,
                Notes: Notes,
                Cheque: cheque);

            // The dialog closes only when the caller reports success; a false result leaves the
            // form open with what the clerk entered.
            if (await _take(form, lines))
            {
                Complete(true);
            }
        }
        catch (DomainException ex)
        {
            FormError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
