/*
 * View model for a dialog that adds or edits one bank account or mobile wallet. The constructor
 * copies an existing record, or blanks, into observable fields. Choose switches the kind only
 * while adding. Validate records errors that depend on the kind. Save builds a BankAccountInput
 * from the fields and hands it to the supplied callback, so the dialog never stores anything
 * itself.
 */
using System.Linq;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Banking;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Banking;

/// <summary>
/// Opens a bank account, a mobile wallet, or changes one — two shapes of the same record, because a wallet
/// has no branch but has a mobile number.
/// </summary>
public sealed partial class AccountDialog : FormDialog
{
    /// <summary>
    /// Receives the account kind and the finished input when the form is submitted.
    /// </summary>
    private readonly Action<AccountType, BankAccountInput> _save;

    /// <summary>
    /// Every property derived from the kind is notified here, so the title, icon, labels and field
    /// visibility follow a switch made through Choose.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWallet), nameof(IsBank), nameof(Title), nameof(Icon),
        nameof(SubmitLabel), nameof(TitleHint), nameof(OpeningHelp))]
    private AccountType _type;

    [ObservableProperty]
    private string _bankName;

    [ObservableProperty]
    private string? _wallet;

    [ObservableProperty]
    private string _accountTitle;

    [ObservableProperty]
    private string _accountNumber;

    [ObservableProperty]
    private string _branch;

    [ObservableProperty]
    private string _openingText;

    [ObservableProperty]
    private string _notes;

    public AccountDialog(BankAccount? existing, Action<AccountType, BankAccountInput> save)
    {
        IsEdit = existing is not null;
        _type = existing?.AccountType ?? AccountType.Bank;
        _bankName = existing is { IsWallet: false } ? existing.BankName : string.Empty;
        // A wallet is only preselected when its trimmed stored name is one of the known providers.
        // Otherwise Wallet stays null and Validate asks for a choice.
        _wallet = existing is { IsWallet: true } && WalletProviders.All.Contains(existing.BankName.Trim())
            ? existing.BankName.Trim()
            : null;
        _accountTitle = existing?.AccountTitle ?? string.Empty;
        _accountNumber = existing?.AccountNumber ?? string.Empty;
        _branch = existing?.Branch ?? string.Empty;
        // The opening balance is held as text so it can be typed freely and checked in Validate.
        _openingText = existing is null ? string.Empty : Fmt.Qty(existing.OpeningBalance);
        _notes = existing?.Notes ?? string.Empty;
        _save = save;
    }

    public bool IsEdit { get; }

    public bool IsWallet => Type == AccountType.Wallet;

    public bool IsBank => !IsWallet;

    public override string Title => IsEdit ? (IsWallet ? "Edit Wallet" : "Edit Account") : (IsWallet ? "Add Wallet" : "Add Bank Account");

    public override string Icon => IsWallet ? "smartphone" : "landmark";

    public override string SubmitLabel => IsEdit ? "Save Changes" : (IsWallet ? "Add Wallet" : "Add Account");

    public override double Width => 540;

    public IReadOnlyList<string> Wallets => WalletProviders.All;

    public string TitleHint => IsWallet ? "Whose wallet this is" : "The name the account is held in";

    public string OpeningHelp => IsWallet
        ? "What the wallet holds today, before you record anything here"
        : "What the account holds today, before you record anything here";

    public string EditNote
        => "Changing the opening balance moves every balance after it. The entries themselves are untouched.";

    [RelayCommand]
    private void Choose(string? kind)
    {
        // Any value other than "wallet", null included, selects Bank.
        var wanted = kind == "wallet" ? AccountType.Wallet : AccountType.Bank;

        // An account's kind is chosen once, when it is opened — switching here would leave the bank name
        // of one kind in a record of the other.
        if (IsEdit || wanted == Type) return;

        Type = wanted;
        // Both name fields are emptied on a switch, and errors raised against the previous kind's
        // fields are dropped.
        BankName = string.Empty;
        Wallet = null;
        Errors.Clear();
    }

    protected override bool Validate()
    {
        // Both kinds report under the same "bank_name" key, so one place shows the message
        // whichever picker is visible.
        if (IsWallet && string.IsNullOrWhiteSpace(Wallet))
        {
            Errors.Add("bank_name", "Choose which wallet");
        }
        else if (IsBank && string.IsNullOrWhiteSpace(BankName))
        {
            Errors.Add("bank_name", "Enter the bank name");
        }

        if (string.IsNullOrWhiteSpace(AccountTitle))
        {
            Errors.Add("account_title", "Enter the account title");
        }

        // Only a wallet needs the number, because for a wallet it is the mobile number.
        if (IsWallet && string.IsNullOrWhiteSpace(AccountNumber))
        {
            Errors.Add("account_number", "Enter the wallet mobile number");
        }

        // A blank amount passes here; Save then falls back to 0 through the ?? operator.
        if (OpeningText.Trim().Length > 0 && Num.Parse(OpeningText) is null)
        {
            Errors.Add("opening", "Enter a valid amount");
        }

        return !Errors.Any;
    }

    protected override void Save()
        => _save(Type, new BankAccountInput(
            Type,
            IsWallet ? Wallet ?? string.Empty : BankName,
            AccountTitle,
            AccountNumber,
            IsWallet ? string.Empty : Branch,
            Num.Parse(OpeningText) ?? 0,
            Notes));

    protected override bool FieldShown(string field)
        => field is "bank_name" or "account_title" or "account_number";
}
