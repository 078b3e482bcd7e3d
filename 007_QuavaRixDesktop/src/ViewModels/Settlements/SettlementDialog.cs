/*
 * Collects a customer, a supplier, an amount and optional details for a settlement in which a
 * customer paid one of the shop's suppliers, and passes the result to the save callback given at
 * construction. The two search pickers and the amount text drive CanSubmit and the Effect preview.
 * Picks reach them through Refresh, and amount edits through the property attribute. Save casts
 * both selections directly, so a missing or mistyped selection would throw there.
 */
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Settlements;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Settlements;

/// <summary>
/// Record a party settlement — which is not, despite the word beside it, a
/// cash payment (v1 CustomerSupplierSaveDialog: the "Payment" radio).
/// </summary>
public sealed partial class SettlementDialog : FormDialog
{
    private readonly Action<SettlementInput> _save;

    [ObservableProperty] private DateTime? _date;
    /// <summary>
    /// CanSubmit, Effect and HasEffect all read Amount, so each edit to the text must re-raise all
    /// three.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSubmit), nameof(Effect), nameof(HasEffect))]
    private string _amountText = string.Empty;
    [ObservableProperty] private string _reference = string.Empty;
    [ObservableProperty] private string _mode = "Cash";
    [ObservableProperty] private string _notes = string.Empty;

    public SettlementDialog(IReadOnlyList<Customer> customers, IReadOnlyList<Supplier> suppliers, DateTime now, Action<SettlementInput> save)
    {
        Date = now.Date;
        (FirstDate, LastDate) = PartySettlementRules.DateRange(now);
        Now = now;

        Customer = new SearchPick(
            "Customer who paid *", "user",
            customers.Select(c => ((object)c, PartySettlementRules.CustomerOption(c), $"{c.Name} {c.Phone ?? ""}")),
            maxShown: 8);
        Supplier = new SearchPick(
            "Supplier he paid *", "truck",
            suppliers.Select(s => ((object)s, PartySettlementRules.SupplierOption(s), s.CompanyName)),
            maxShown: 8);

        // The pickers live outside this view model's properties, so their selection events are
        // forwarded to Refresh to update the same three dependents.
        Customer.Picked += (_, _) => Refresh();
        Supplier.Picked += (_, _) => Refresh();
        _save = save;
    }

    public SearchPick Customer { get; }
    public SearchPick Supplier { get; }
    public DateTime Now { get; }
    public DateTime FirstDate { get; }
    public DateTime LastDate { get; }
    public IReadOnlyList<string> Methods => PaymentMethods.All;

    public override string Title => "Record a party settlement";
    public override string Icon => "arrow-left-right";
    public override string Tone => "info";
    public override double Width => 640;
    public override string SubmitLabel => "Record settlement";

    public string Intro =>
        "Your customer paid one of your suppliers on your behalf. Both khatas come down; no cash enters the shop.";
    public string NotCashLine =>
        "Nothing enters your drawer — this will not appear in the day book.";

    /// <summary>
    /// Empty or unparseable text counts as 0, which keeps Effect null.
    /// </summary>
    public decimal Amount => Num.Parse(AmountText) ?? 0;

    public override bool CanSubmit =>
        PartySettlementRules.CanSave(
            (Customer.Selected as Customer)?.Id,
            (Supplier.Selected as Supplier)?.Id,
            Amount);

    /// <summary>The preview line; <see langword="null"/> while it does not exist.</summary>
    public SettlementEffect? Effect
    {
        get
        {
            // The preview needs both picks to be of the expected types and a positive amount. For
            // example, "0" or a cleared supplier yields null.
            if (Customer.Selected is not Customer c || Supplier.Selected is not Supplier s || Amount <= 0) return null;
            return PartySettlementRules.Effect(c, s, Amount);
        }
    }

    public bool HasEffect => Effect is not null;

    private void Refresh()
    {
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(Effect));
        OnPropertyChanged(nameof(HasEffect));
    }

    /// <summary>
    /// A picked date on a different day is sent at midnight, while the same day, or no date, sends
    /// Now with its time of day. With Now at 14:30 on the 5th, picking the 3rd sends the 3rd at
    /// 00:00, and picking the 5th sends the 5th at 14:30.
    /// </summary>
    protected override void Save() => _save(new SettlementInput(
        ((Customer)Customer.Selected!).Id,
        ((Supplier)Supplier.Selected!).Id,
        Amount,
        Date is { } d && d.Date != Now.Date ? d.Date : Now,
        Reference,
        Mode,
        Notes));

    /// <summary>
    /// Of the shared form fields, only payment mode and settlement date appear in this dialog.
    /// </summary>
    protected override bool FieldShown(string field) =>
        field is "paymentMode" or "settlementDate";
}
