/*
 * Adds or edits a supplier in a modal dialog, starting each text field from the given supplier or
 * as empty text. The opening balance is held as an unsigned amount plus a direction flag, and a
 * negative stored balance is read as an advance. Save checks the company name, builds a
 * SupplierForm with blank fields sent as null and the opening figure signed by its direction, then
 * passes it to the supplied callback. The dialog completes with true only when the callback
 * reports success.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Core;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Purchases;

namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>
/// Modal add/edit for a supplier — the same fields as Flutter's 600-px dialog
/// (lib/pages/suppliers.dart), including the opening figure and its direction.
/// </summary>
public sealed partial class SupplierFormDialog : PageDialog<bool>
{
    /// <summary>
    /// Receives the new form and the supplier's opening balance from before the edit, or 0 for a
    /// new supplier; its result decides whether the dialog closes.
    /// </summary>
    private readonly Func<SupplierForm, decimal, bool> _save;

    public SupplierFormDialog(Supplier? supplier, Func<SupplierForm, decimal, bool> save)
    {
        Supplier = supplier;
        _save = save;
        _companyName = supplier?.CompanyName ?? string.Empty;
        _contactPerson = supplier?.ContactPerson ?? string.Empty;
        _phone = supplier?.Phone ?? string.Empty;
        _phone2 = supplier?.Phone2 ?? string.Empty;
        _city = supplier?.City ?? string.Empty;
        _address = supplier?.Address ?? string.Empty;
        _ntn = supplier?.Ntn ?? string.Empty;
        _bankName = supplier?.BankName ?? string.Empty;
        _bankAccount = supplier?.BankAccount ?? string.Empty;
        // The sign is dropped because the direction flag carries it: a stored -5000 shows as
        // "5000" with the advance direction on, with no decimal places.
        _openingText = DartText.ToStringAsFixed(Math.Abs(supplier?.OpeningBalance ?? 0m), 0);
        _openingIsAdvance = (supplier?.OpeningBalance ?? 0m) < 0m; // "you have paid them already"
    }

    public Supplier? Supplier { get; }
    public bool IsEdit => Supplier is not null;

    public override string Title => IsEdit ? "Edit Supplier" : "Add Supplier";
    public override string Icon => "truck";
    public override double Width => 600;

    public string SaveLabel => IsEdit ? "Save Changes" : "Add Supplier";
    public string OpeningHelp =>
        "What is already between you, before any purchase in this software";

    /// <summary>
    /// The sentence stays hidden while the parsed amount is zero or less.
    /// </summary>
    public bool ShowsOpeningSentence => PurchaseFormRules.ParseAmount(OpeningText) > 0m;

    public string OpeningSentence =>
        OpeningIsAdvance
            ? $"You have paid them {Fmt.CurrencySymbol} {OpeningText} already. It will be used up by your next purchases."
            : $"You owe them {Fmt.CurrencySymbol} {OpeningText} from before.";

    // ---- the figure ------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpeningSentence), nameof(ShowsOpeningSentence))]
    private string _openingText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpeningSentence))]
    private bool _openingIsAdvance;

    /// <summary>
    /// Any argument other than "advance" selects the "you owe them" direction.
    /// </summary>
    [RelayCommand]
    private void SetDirection(string advance) => OpeningIsAdvance = advance == "advance";

    // ---- the party fields --------------------------------------------------

    [ObservableProperty] private string _companyName;
    [ObservableProperty] private string _contactPerson;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _phone2;
    [ObservableProperty] private string _city;
    [ObservableProperty] private string _address;
    [ObservableProperty] private string _ntn;
    [ObservableProperty] private string _bankName;
    [ObservableProperty] private string _bankAccount;
    [ObservableProperty] private string? _companyError;

    [RelayCommand]
    public void Save()
    {
        // Set or cleared on every attempt, so correcting the name removes the earlier message.
        CompanyError = DartText.IsBlank(CompanyName) ? "Company name is required" : null;
        if (CompanyError is not null || IsBusy) return;
        var form = new SupplierForm(
            DartText.Trim(CompanyName),
            Blank(ContactPerson), Blank(Phone), Blank(Phone2), null, Blank(Address), Blank(City),
            Blank(BankName), Blank(BankAccount), Blank(Ntn),
            OpeningBalanceInput.Signed(PurchaseFormRules.ParseAmount(OpeningText), OpeningIsAdvance));

        var saved = false;
        // The dialog closes only when Attempt succeeds and the callback returned true; otherwise
        // any reported error is prefixed.
        if (Attempt(() => saved = _save(form, Supplier?.OpeningBalance ?? 0m)) && saved)
            Complete(true);
        else if (Error is not null) Error = "Save failed: " + Error;
    }

    /// <summary>
    /// Whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Blank(string? text) => DartText.IsBlank(text) ? null : DartText.Trim(text);
}
