/*
 * Collects customer details as text, checks only that the name is non-blank, and builds a
 * CustomerForm for the injected save delegate. A customer returned by that delegate completes the
 * dialog. DomainException, SQLite and InvalidOperation failures set Error and keep the dialog open
 * for another try. IsSaving drives the button text while the save runs.
 */
using System;
using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Domain.Parties;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// Creates a customer between bills, without leaving POS.
///
/// Only a name is required; the money fields start at zero. The saved
/// customer is handed back so the bill can select it (Save &amp; Select).
/// </summary>
public sealed partial class QuickAddCustomerDialog : PosDialog<Customer>
{
    private readonly Func<CustomerForm, Customer> _save;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isSaving;

    [ObservableProperty]
    private string _fatherName = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _phone2 = string.Empty;

    [ObservableProperty]
    private string _cnic = string.Empty;

    [ObservableProperty]
    private string _village = string.Empty;

    [ObservableProperty]
    private string _city = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    /// <summary>
    /// The money fields are held as text and parsed only when saving.
    /// </summary>
    [ObservableProperty]
    private string _creditLimit = "0";

    [ObservableProperty]
    private string _openingBalance = "0";

    public QuickAddCustomerDialog(string name, Func<CustomerForm, Customer> save)
    {
        _name = name;
        _save = save;
    }

    public override string Title => "Add New Customer";
    public override string Icon => "user-plus";
    public override double Width => 580;

    /// <summary>The currency symbol, shown inside each money field.</summary>
    public string SymbolLabel => Fmt.CurrencySymbol;

    /// <summary>
    /// Derived from IsSaving, so Save raises its change notification by hand.
    /// </summary>
    public string SaveLabel => IsSaving ? "Saving..." : "Save & Select Customer";

    [RelayCommand]
    public void Save()
    {
        // Errors from the previous attempt are cleared before checking again.
        NameError = null;
        Error = null;

        // A whitespace-only name such as "  " trims to length 0 and is rejected before saving.
        if (Name.Trim().Length == 0)
        {
            NameError = "Name is required";
            return;
        }
        IsSaving = true;
        OnPropertyChanged(nameof(SaveLabel));
        try
        {
            // Arguments are positional, with opening balance before credit limit; unparsable
            // amounts become 0 through the null fallback.
            var form = new CustomerForm(
                Name.Trim(),
                Num.Blank(FatherName),
                Num.Blank(Phone),
                Num.Blank(Phone2),
                Num.Blank(Cnic),
                Num.Blank(Address),
                Num.Blank(Village),
                Num.Blank(City),
                Num.Parse(OpeningBalance) ?? 0,
                Num.Parse(CreditLimit) ?? 0,
                null,
                null);

            // Completion happens only when the save delegate returns without throwing.
            Complete(_save(form));
        }
        catch (Exception ex) when (ex is DomainException
                                        or Microsoft.Data.Sqlite.SqliteException
                                        or InvalidOperationException)
        {
            // Exception types outside this filter are not caught and leave Save.
            Error = "Error: " + ex.Message;
        }
        finally
        {
            // This runs after success, after a caught error and after an uncaught one, so the
            // label always returns to its idle text.
            IsSaving = false;
            OnPropertyChanged(nameof(SaveLabel));
        }
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (key == Key.Enter && modifiers == ModifierKeys.None)
        {
            // inText is ignored, so Enter in any field triggers a save.
            Save();
            return true;
        }
        return false;
    }
}
