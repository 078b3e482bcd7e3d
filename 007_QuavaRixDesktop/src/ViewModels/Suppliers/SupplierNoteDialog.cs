/*
 * Collects a supplier credit or debit note and previews the supplier's balance after it. The
 * amount, date, raiser, number and reason are entered, and change notifications refresh the
 * derived preview text as the user types. Save builds the form, passes it to the injected save
 * delegate, and completes the dialog only if that call succeeds.
 */
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Purchases;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// NOT CASH — an "incentive" or a "transport charge" agreed with a supplier is recorded as a note that adjusts the account.
public sealed partial class SupplierNoteDialog : PageDialog<SupplierNoteForm>
{
    private readonly Func<SupplierNoteForm, bool> _save;
    private readonly string _symbol;

    /// <summary>
    /// The date picker's limits come from SupplierNotes.DateRange around today's date, with both
    /// ends set to midnight.
    /// </summary>
    public SupplierNoteDialog(Supplier supplier, DateTime now, string symbol, Func<SupplierNoteForm, bool> save)
    {
        Supplier = supplier; _save = save; _symbol = symbol;
        NoteDate = now;
        (var lo, var hi) = Domain.Purchases.SupplierNotes.DateRange(DateOnly.FromDateTime(now));
        DateFirst = lo.ToDateTime(TimeOnly.MinValue); DateLast = hi.ToDateTime(TimeOnly.MinValue);
    }

    public Supplier Supplier { get; }

    public override string Title => "Debit / Credit Note";
    public override string Subtitle => Supplier.CompanyName;
    public override string Icon => "file-text";
    public override double Width => 500;

    public DateTime DateFirst { get; }
    public DateTime DateLast { get; }

    /// <summary>
    /// Any value other than "debit", including null, selects a credit note.
    /// </summary>
    [RelayCommand] private void SetKind(string? kind) => IsCredit = kind != "debit";

    [ObservableProperty] private bool _fromCompany = true;
    /// <summary>
    /// Any value other than "us", including null, marks the note as raised by the supplier. Save
    /// maps this to "supplier" or "shop".
    /// </summary>
    [RelayCommand] private void SetRaisedBy(string? who) => FromCompany = who != "us";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReasonHint), nameof(NoteLineLabel), nameof(NoteLineText), nameof(NoteLineTone), nameof(AccountAfterText))]
    private bool _isCredit = true;

    /// <summary>
    /// Each edit to the amount text refreshes the parsed Amount, the preview line, the projected
    /// balance and CanSave.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Amount), nameof(ShowsNoteLine), nameof(NoteLineText), nameof(AccountAfterText), nameof(CanSave))]
    private string _amountText = string.Empty;

    [ObservableProperty] private string _noteNumber = string.Empty;
    [ObservableProperty] private DateTime? _noteDate;
    [ObservableProperty] private string _reason = string.Empty;

    public decimal Amount => PurchaseFormRules.ParseAmount(AmountText);

    public string ReasonHint => IsCredit ? "e.g. Incentive on 2 lakh deposit" : "e.g. Transport on expiry return";
    public string AccountNowText => Fmt.Money(Supplier.Balance, _symbol);

    /// <summary>
    /// An amount of 0.009 or less hides the preview line, while 0.01 shows it.
    /// </summary>
    public bool ShowsNoteLine => Amount > 0.009m;
    public string NoteLineLabel => IsCredit ? "Credit note" : "Debit note";
    public string NoteLineText => (IsCredit ? "−" : "+") + " " + Fmt.Money(Amount, _symbol);
    public string NoteLineTone => IsCredit ? "success" : "danger";
    public string AccountAfterText => Fmt.Money(SupplierNotes.BalanceAfter(Supplier.Balance, IsCredit, Amount), _symbol);

    public string NoCashText => "No cash moves. This only adjusts the account between you and the company — your drawer and bank accounts are not touched.";

    /// <summary>
    /// Saving needs an amount that SupplierNotes accepts and no operation already running.
    /// </summary>
    public bool CanSave => SupplierNotes.CanSave(Amount) && IsIdle;

    [RelayCommand]
    public void Save()
    {
        // Save is public, so the check repeats here for calls that do not go through the command.
        if (!CanSave) return;
        var form = new SupplierNoteForm(
            Supplier.Id, IsCredit, Amount,
            NoteDate ?? DateTime.Now,
            FromCompany ? "supplier" : "shop",
            DartText.IsBlank(NoteNumber) ? null : DartText.Trim(NoteNumber),
            DartText.IsBlank(Reason) ? null : DartText.Trim(Reason));
        var saved = false;
        // Complete runs only when Attempt succeeds and the delegate returned true. Otherwise the
        // form is not completed.
        if (Attempt(() => saved = _save(form)) && saved) Complete(form);
    }
}
