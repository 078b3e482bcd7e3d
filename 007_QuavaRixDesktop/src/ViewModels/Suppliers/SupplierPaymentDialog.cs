/*
 * Records a payment to a supplier. The clock, the save action and the confirmation prompt all come
 * in as delegates. PaidOn stays null, meaning "today" read from the clock on each use, until
 * another day is picked through PickedDate. Save parses the amount, may ask the user to confirm
 * through _confirm, then runs _save inside Attempt and completes with the amount only when both
 * succeed.
 */
using System;
using System.Threading.Tasks;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Purchases;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>Records a payment made to a supplier, asking for confirmation when it would leave an advance with them.</summary>
public sealed partial class SupplierPaymentDialog : PageDialog<decimal>
{
    /// <summary>
    /// The arguments are amount, description, date (null for today), method and optional account
    /// id; the result says whether anything was stored.
    /// </summary>
    private readonly Func<decimal, string, DateTime?, string, long?, bool> _save;
    private readonly Func<AdvanceConfirmation, Task<bool>> _confirm;
    /// <summary>
    /// Kept as a delegate so DateText, IsBackDated, PickedDate and the date bounds read the clock
    /// again on every access.
    /// </summary>
    private readonly Func<DateTime> _now;

    public SupplierPaymentDialog(
        Supplier supplier, MethodPicker methods, Func<DateTime> now,
        Func<decimal, string, DateTime?, string, long? /* account */, bool> save,
        Func<AdvanceConfirmation, Task<bool>> confirm)
    {
        Supplier = supplier;
        Methods = methods;
        _now = now;
        _save = save;
        _confirm = confirm;
        // Computed once from the balance at opening and never refreshed afterwards.
        Standing = SupplierPaymentService.DialogStanding(supplier.Balance);
    }

    public Supplier Supplier { get; }
    public MethodPicker Methods { get; }
    public SupplierStanding Standing { get; }
    public string StandingValue => Fmt.Money(Standing.Value);
    public string StandingTone => Standing.IsAdvance ? "info" : "danger";
    public override string Title => "Add Payment — " + Supplier.CompanyName;
    public override string Icon => "wallet";
    public override string Tone => "success";
    public override double Width => 540;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DateText), nameof(IsBackDated), nameof(PickedDate))]
    private DateTime? _paidOn;
    [ObservableProperty] private bool _isEditingDate;
    /// <summary>"Paid today" until the date is changed — moves with the clock, not with opening.</summary>
    public string DateText => PaidOn is { } d ? $"Paid on {Fmt.Date(d)}" : $"Paid today — {Fmt.Date(_now())}";
    /// <summary>A date before today has been picked.</summary>
    public bool IsBackDated => PaidOn is { } d && d.Date < _now().Date;
    public DateTime DateFirst => SupplierPaymentService.DateRange(DateOnly.FromDateTime(_now())).Earliest.ToDateTime(TimeOnly.MinValue);
    public DateTime DateLast => SupplierPaymentService.DateRange(DateOnly.FromDateTime(_now())).Latest.ToDateTime(TimeOnly.MinValue);
    public DateTime? PickedDate
    {
        get => (PaidOn ?? _now()).Date;
        set
        {
            // A null from the picker is ignored, so the current date stays.
            if (value is not { } d) return;
            // Picking today while no date is set keeps PaidOn null, so the text keeps following
            // the clock. Any other pick, including today after another day was chosen, is stored
            // through BackDated.
            PaidOn = d.Date == _now().Date && PaidOn is null ? null
                : SupplierPaymentService.BackDated(DateOnly.FromDateTime(d), _now());
        }
    }
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _description = "Payment received";

    [RelayCommand]
    private void ChangeDate() => IsEditingDate = true;

    [RelayCommand]
    private void Today()
    {
        PaidOn = null;
        IsEditingDate = false;
    }

    [RelayCommand]
    public async Task Save()
    {
        if (IsBusy) return;
        var amount = PurchaseFormRules.ParseAmount(AmountText);
        // The prompt only runs for a positive amount when the service returns a warning. Declining
        // returns with nothing saved and the dialog still open.
        if (amount > 0 && SupplierPaymentService.ConfirmationFor(Supplier.Balance, amount) is { } warning
            && !await _confirm(warning))
            return;
        var saved = false;
        // saved is set inside the lambda, so Attempt's result and _save's own result must both be
        // true before Complete runs.
        if (Attempt(() =>
            saved = _save(amount, Description, PaidOn, Methods.Method, Methods.Account.ChosenId)) && saved)
            Complete(amount);
        else if (Error is not null and not "Enter an amount above zero.")
            Error = "Payment failed: " + Error;
    }
}
