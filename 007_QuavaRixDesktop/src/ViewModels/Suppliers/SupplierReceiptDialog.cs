/*
 * Records money a supplier gives back. The constructor fixes today's date from the given time and
 * takes its standing from the payments-screen rule rather than from the balance alone. Save parses
 * the amount and completes with it only when Attempt and the _save delegate both succeed. Unlike
 * the payment dialog, there is no confirmation step and no error rewording.
 */
using System;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Purchases;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Suppliers;

public sealed partial class SupplierReceiptDialog : PageDialog<decimal>
{
    private readonly Func<decimal, string, DateTime, string, long?, bool> _save;

    public SupplierReceiptDialog(Supplier supplier, MethodPicker methods, DateTime now, Func<decimal, string, DateTime, string, long?, bool> save)
    {
        Supplier = supplier;
        Methods = methods;
        _save = save;
        // The editable date starts at the given time, including its time of day. Today keeps only
        // the date part, for use as a fallback.
        _date = now;
        Today = now.Date;
        Standing = SupplierPaymentService.PaymentsScreenStanding(supplier);
    }

    public Supplier Supplier { get; }
    public MethodPicker Methods { get; }
    public DateTime Today { get; }
    public SupplierStanding Standing { get; }
    public string StandingValue => Fmt.Money(Standing.Value);
    public string StandingTone => Standing.IsAdvance ? "info" : "danger";
    public override string Title => "Receive from " + Supplier.CompanyName;
    public override string Icon => "hand-coins";
    public override string Tone => "info";
    public override double Width => 540;
    public string Explanation => "Money the supplier gives back to you: their balance goes up (an advance with them shrinks, or they owe you).";
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private DateTime? _date;

    [RelayCommand]
    public void Save()
    {
        if (IsBusy) return;
        var amount = PurchaseFormRules.ParseAmount(AmountText);
        var saved = false;
        if (Attempt(() =>
            saved = _save(amount, Note, Date ?? Today, Methods.Method, Methods.Account.ChosenId)) && saved)
            Complete(amount);
    }
}
