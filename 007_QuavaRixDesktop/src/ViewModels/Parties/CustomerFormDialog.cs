using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.Views.Parties;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>The Edit customer screen, set over the list of customers. It shows their name, who they
/// are and where they stand.</summary>
public sealed partial class CustomerFormDialog : KhataFormDialog<bool>
{
    private readonly Func<CustomerFormDialog, bool> _save;

    public const string ChequeMessage = "Credit sales need a security cheque from the customer. This is a reminder: QuavaRix does not stop a sale without one.";

    public CustomerFormDialog(Customer? existing, Func<CustomerFormDialog, bool> save)
    {
        Existing = existing;
        _save = save;

        if (existing != null)
        {
            Name = existing.Name;
            FatherName = existing.FatherName ?? string.Empty;
            Phone = existing.Phone ?? string.Empty;
            Phone2 = existing.Phone2 ?? string.Empty;
            Cnic = existing.Cnic ?? string.Empty;
            Village = existing.Village ?? string.Empty;
            City = existing.City ?? string.Empty;
            Address = existing.Address ?? string.Empty;
            // The opening balance is signed: positive means he owes, negative means he paid in
            // advance. The box shows only the size, and IsAdvance keeps the sign, so -500 loads as
            // "500" with IsAdvance true.
            OpeningText = DartText.ToStringAsFixed(Math.Abs(existing.OpeningBalance), 0);
            IsAdvance = existing.OpeningBalance < 0;
            CreditLimitText = DartText.ToStringAsFixed(existing.CreditLimit, 0);
            Photo = existing.Photo;

            var check = existing.Cheque;
            if (check != null)
            {
                HasCheque = true;
                ChequeNumber = check.Number ?? string.Empty;
                ChequeBank = check.Bank ?? string.Empty;
                // A missing cheque amount loads as an empty box, not "0"; on the way back a zero
                // or negative amount is saved as no amount.
                ChequeAmountText = check.Amount is decimal amount ? DartText.ToStringAsFixed(amount, 0) : string.Empty;
                // The cheque date is stored as "yyyy-MM-dd" text; anything that does not parse
                // that way loads as no date rather than failing the dialog.
                ChequeDate = DateTime.TryParseExact(check.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) ? date : null;
                // The stored flag is "held"; the form keeps the opposite, so held means
                // ChequeReturned is false.
                ChequeReturned = !check.IsHeld;
                ChequePhoto = check.Photo;
                ChequeNote = check.Note ?? string.Empty;
            }
        }

        // Taken after the fields are loaded, so opening the dialog on an existing customer does
        // not by itself count as a change.
        _profileWhenOpened = ProfileSignature();
    }

    /// <summary>`Existing` is null when the cashier is adding a new customer.</summary>
    public Customer? Existing { get; }

    /// <summary>True when the cashier is adding a new customer.</summary>
    public bool IsNew => Existing == null;

    public override string Title => IsNew ? "Add Customer" : "Edit Customer";

    public override string Icon => "user-plus";

    public override double Width => 720;

    /// <summary>The custom picture, if the cashier chose one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPhoto))]
    [NotifyPropertyChangedFor(nameof(PhotoButtonText))]
    private string? _photo;
    [ObservableProperty] private bool _hasCheque;
    [ObservableProperty] private DateTime? _chequeDate;
    [ObservableProperty] private bool _chequeReturned;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChequePhoto))]
    [NotifyPropertyChangedFor(nameof(ChequePhotoButtonText))]
    private string? _chequePhoto;
    public bool HasPhoto => Photo != null;
    public bool HasChequePhoto => ChequePhoto != null;
    public string PhotoButtonText => HasPhoto ? "Change" : "Add Photo";
    public string ChequePhotoButtonText => HasChequePhoto ? "Change" : "Add Photo";
    [RelayCommand] private void ChequeHeld() { ChequeReturned = false; }
    [RelayCommand] private void ChequeReturnedToCustomer() { ChequeReturned = true; }

    /// <summary>
    /// Compares only the photo and the cheque; edits to name, phone or balances do not make this
    /// true.
    /// </summary>
    public bool ProfileChanged => ProfileSignature() != _profileWhenOpened;

    private readonly string _profileWhenOpened;

    /// <summary>
    /// Returns null when the cheque box is off, even if cheque fields still hold text, so unticking
    /// it drops the cheque on save.
    /// </summary>
    public SecurityCheque? ToCheque() => HasCheque ? new SecurityCheque(
        Num.Blank(ChequeNumber),
        Num.Blank(ChequeBank),
        Num.Parse(ChequeAmountText) is decimal amount && amount > 0m ? amount : null,
        ChequeDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ChequeReturned ? "returned" : "held",
        ChequePhoto,
        Num.Blank(ChequeNote)) : null;

    private string ProfileSignature()
    {
        // The unit separator character keeps the photo and cheque parts from running together, so
        // two different pairs cannot join into the same text.
        return string.Join('\x1f', Photo ?? string.Empty, ToCheque()?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// A cancelled or unreadable pick leaves the current photo in place instead of clearing it.
    /// </summary>
    [RelayCommand] private void ChoosePhoto() => Photo = Picture(360) ?? Photo;

    [RelayCommand] private void RemovePhoto() => Photo = null;

    /// <summary>
    /// The cheque picture is kept larger than the customer photo (900 against 360) so that the
    /// printing on the cheque stays readable.
    /// </summary>
    [RelayCommand] private void ChooseChequePhoto() => ChequePhoto = Picture(900) ?? ChequePhoto;

    [RelayCommand] private void RemoveChequePhoto() => ChequePhoto = null;

    private string? Picture(int side)
    {
        var path = CustomerPhotos.PickFile();
        if (path == null) return null;

        // Shrink it once, here, and keep the small copy. A full-size camera file would be slow to
        // show and would take several megabytes of the database for every customer.
        var picture = CustomerPhotos.Compress(path, side, 80);
        // A successful pick clears any earlier picture error; a failed one leaves the old picture
        // and shows the message.
        Error = picture == null ? "That picture could not be read. Choose a JPG or PNG photo." : null;
        return picture;
    }

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _fatherName = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _phone2 = string.Empty;
    [ObservableProperty] private string _cnic = string.Empty;

    // --- Where they are ---
    [ObservableProperty] private string _village = string.Empty;
    [ObservableProperty] private string _city = string.Empty;
    [ObservableProperty] private string _address = string.Empty;

    // --- What is between us ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpeningSentence))]
    [NotifyPropertyChangedFor(nameof(OpeningSentenceTone))]
    private string _openingText = "0";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpeningSentence))]
    [NotifyPropertyChangedFor(nameof(OpeningSentenceTone))]
    private bool _isAdvance;
    [ObservableProperty] private string _creditLimitText = "0";
    [ObservableProperty] private string _chequeNumber = string.Empty;
    [ObservableProperty] private string _chequeBank = string.Empty;
    [ObservableProperty] private string _chequeAmountText = string.Empty;
    [ObservableProperty] private string _chequeNote = string.Empty;

    public string SaveLabel => IsNew ? "Add Customer" : "Save";

    /// <summary>What "before my software" means in this case: nothing yet, or an old khata.</summary>
    public static string OpeningHelp => "What is already between you, before any bill in this software";

    /// <summary>What the number the cashier typed means, worked out.</summary>
    public decimal OpeningTyped => Math.Abs(Num.Parse(OpeningText) ?? 0);

    /// <summary>The balance between the two, in words.</summary>
    public string? OpeningSentence =>
        OpeningTyped <= 0 ? null
            : IsAdvance ? "He has paid " + Fmt.Money(OpeningTyped, null) + " in advance. It will be used up as he takes goods."
            : "He owes " + Fmt.Money(OpeningTyped, null) + " from before.";

    /// <summary>A warning when it is something they still owe.</summary>
    public string OpeningSentenceTone => IsAdvance ? "success" : "warning";

    /// <summary>What to send when the cashier presses Save.</summary>
    public CustomerForm ToForm()
    {
        // The last two values are left null here; the photo and cheque are read from the dialog
        // separately, through ToCheque and Photo.
        return new CustomerForm(
            Name.Trim(), Num.Blank(FatherName), Num.Blank(Phone), Num.Blank(Phone2), Num.Blank(Cnic),
            Num.Blank(Address), Num.Blank(Village), Num.Blank(City),
            OpeningBalanceInput.Signed(OpeningTyped, IsAdvance),
            Num.Parse(CreditLimitText) ?? 0,
            null,
            null);
    }

    public override ICommand Primary => SaveCommand;

    [RelayCommand] private void OwesMe() => IsAdvance = false;
    [RelayCommand] private void PaidInAdvance() => IsAdvance = true;

    [RelayCommand]
    public void Save()
    {
        // Old messages are cleared first so that a second attempt shows only what is still wrong.
        Errors.Clear();
        Error = null;

        // A khata page has two things a cashier must not leave out: whose it is, and the village,
        // which is how two customers with the same name are told apart.
        Dictionary<string, string> errors = new(StringComparer.Ordinal);
        if (Name.Trim().Length == 0)
        {
            errors["name"] = "Name is required";
        }

        if (Village.Trim().Length == 0)
        {
            errors["village"] = "Village is required";
        }

        // Both missing fields are reported together, and the save callback is never called while
        // any remain.
        if (errors.Count > 0)
        {
            Errors.Set(errors);
            return;
        }

        // The dialog closes only when the callback reports success; on failure it stays open with
        // what was typed.
        if (_save(this))
        {
            Complete(true);
        }
    }
}
