/*
 * Backs the shop form for adding, editing or converting a customer into a shop. The constructor
 * prefills fields from an existing shop, and StartConverting copies a chosen customer's details
 * and enters conversion mode. Save checks the name, then passes the whole dialog to a
 * caller-supplied save function and completes with the shop it returns. Titles and labels are
 * computed from edit, convert and saving state, so code that changes this state raises change
 * notices for them. Choosing a customer is handed to the window through an event.
 */
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Wholesale;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>The add/edit shop form.</summary>
public sealed partial class ShopFormDialog : PosDialog<Shop>
{
    /// <summary>
    /// Receives the dialog itself, so the caller can read ToForm and Converting; domain,
    /// invalid-operation and SQLite exceptions it throws become the form error.
    /// </summary>
    private readonly Func<ShopFormDialog, Shop> _save;

    public ShopFormDialog(Shop? shop, Func<ShopFormDialog, Shop> save)
    {
        Shop = shop;
        _save = save;
        if (shop is not null)
        {
            _shopName = shop.ShopName;
            _proprietor = shop.ProprietorName ?? string.Empty;
            _phone = shop.Phone ?? string.Empty;
            _phone2 = shop.Phone2 ?? string.Empty;
            _area = shop.Area ?? string.Empty;
            _city = shop.City ?? string.Empty;
            _address = shop.Address ?? string.Empty;
            _ntn = shop.Ntn ?? string.Empty;
            _licenseNo = shop.LicenseNo ?? string.Empty;
            // Amounts are shown as text with no decimal places; Number parses them back on save.
            _opening = DartText.ToStringAsFixed(shop.OpeningBalance, 0);
            _creditLimit = DartText.ToStringAsFixed(shop.CreditLimit, 0);
            _notes = shop.Notes ?? string.Empty;
        }
    }

    public Shop? Shop { get; }
    public bool IsEdit => Shop is not null;

    /// <summary>Raised when the choose-customer pill is pressed — the window opens
    /// the picker and returns the selection through <see cref="StartConverting"/>.</summary>
    public event EventHandler? ChooseCustomerRequested;

    /// <summary>
    /// Edit takes precedence over conversion; CanConvert hides conversion while editing.
    /// </summary>
    public override string Title => IsEdit ? "Edit Shop" : IsConverting ? "Convert Customer to Shop" : "Add Shop";
    public override string Icon => "store";
    public override double Width => 640;

    /// <summary>
    /// Conversion is offered only on a new shop that is not already converting.
    /// </summary>
    public bool CanConvert => !IsEdit && !IsConverting;
    public bool IsConverting => Converting is not null;

    public string? ConvertTitle => Converting is { } from ? $"Converting {from.Name} to a shop" : null;
    /// <summary>
    /// Uses the same 0.005 threshold as the picker row to treat a balance as clear.
    /// </summary>
    public string? ConvertNote => Converting is { } from
        ? Math.Abs(from.Balance) < 0.005m
            ? "Their khata is clear and moves across with them."
            : $"Their khata of {WholesaleTill.BalanceLabel(from.Balance, "Khata clear")} moves across. " +
              "Earlier bills stay on the customer record."
        : null;
    public string OpeningHelp => IsConverting ? "Comes from the customer" : "What they already owe you";
    /// <summary>
    /// Saving… wins while a save runs; otherwise Convert is shown in conversion mode.
    /// </summary>
    public string SaveLabel => IsConverting && !IsSaving ? "Convert" : IsSaving ? "Saving…" : "Save";

    public string SymbolLabel => Fmt.CurrencySymbol;

    [ObservableProperty] private string _shopName = string.Empty;
    [ObservableProperty] private string _proprietor = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _phone2 = string.Empty;
    [ObservableProperty] private string _area = string.Empty;
    [ObservableProperty] private string _city = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _ntn = string.Empty;
    [ObservableProperty] private string _licenseNo = string.Empty;
    [ObservableProperty] private string _opening = "0";
    [ObservableProperty] private string _creditLimit = "0";
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private string? _error;
    /// <summary>
    /// Setting Converting refreshes the labels listed here; Title, CanConvert and OpeningHelp are
    /// raised by hand in the methods that set it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsConverting), nameof(ConvertTitle),
         nameof(ConvertNote), nameof(SaveLabel))]
    private Customer? _converting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveLabel))]
    private bool _isSaving;

    [RelayCommand]
    private void ChooseCustomer() => ChooseCustomerRequested?.Invoke(this, EventArgs.Empty);

    public void StartConverting(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        Converting = customer;
        // A shop name already typed is kept. Proprietor, phones, address, area (from village),
        // city and credit limit are overwritten, and an empty customer field clears them. The
        // opening balance is not touched.
        if (ShopName.Trim().Length == 0) ShopName = customer.Name;
        Proprietor = customer.Name;
        Phone = customer.Phone ?? string.Empty;
        Phone2 = customer.Phone2 ?? string.Empty;
        Address = customer.Address ?? string.Empty;
        Area = customer.Village ?? string.Empty;
        City = customer.City ?? string.Empty;
        CreditLimit = DartText.ToStringAsFixed(customer.CreditLimit, 0);
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanConvert));
        OnPropertyChanged(nameof(OpeningHelp));
    }

    [RelayCommand]
    public void CancelConverting()
    {
        // Only leaves conversion mode; fields copied from the customer keep their values.
        Converting = null;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanConvert));
        OnPropertyChanged(nameof(OpeningHelp));
    }

    /// <summary>
    /// Trims the name, turns blank optional text into null and parses amounts with a fallback to
    /// zero.
    /// </summary>
    public ShopForm ToForm() => new(
        ShopName.Trim(), Blank(Proprietor), Blank(Phone), Blank(Phone2),
        Blank(Address), Blank(Area), Blank(City), Blank(Ntn), Blank(LicenseNo),
        Number(Opening), Number(CreditLimit), Blank(Notes));

    [RelayCommand]
    public void Save()
    {
        NameError = null;
        Error = null;
        // Returns before IsSaving is set, so the save function never sees an empty name.
        if (ShopName.Trim().Length == 0) { NameError = "Shop name is required"; return; }
        IsSaving = true;
        // Complete runs only if _save returns. Other exception types leave Save after the finally
        // block resets IsSaving.
        try { Complete(_save(this)); }
        catch (Exception e) when (e is DomainException or InvalidOperationException or SqliteException)
        { Error = e.Message; }
        finally { IsSaving = false; }
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Only exactly Ctrl+Enter saves, and it works inside text fields too because inText is not
        // checked.
        if (key == Key.Enter && modifiers == ModifierKeys.Control)
        {
            Save();
            return true;
        }
        return false;
    }

    private static string? Blank(string text) => text.Trim().Length == 0 ? null : text.Trim();

    /// <summary>
    /// Unparseable, NaN or infinite input yields 0, so "abc" saves as a zero amount.
    /// </summary>
    private static decimal Number(string text) =>
        TillNumbers.TryParseDouble(text) is { } value && double.IsFinite(value) ? Dec.FromReal(value) : 0m;
}
