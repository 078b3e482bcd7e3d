using QuavaRix.Domain.Banking;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// The wallet or bank account a purchase payment or a supplier payment posts to. Shown only when
/// posting to accounts is on and the method posts (a cheque still waiting to clear does not); it
/// starts on the method's default account and is changed through a picker dialog.
/// </summary>
public sealed partial class AccountField : ObservableObject
{
    private readonly bool _autoPost;
    private readonly Func<IReadOnlyList<BankAccount>> _accounts;
    private readonly Func<string, long?> _defaultFor;
    private readonly Func<PageDialog<BankAccount>, Task<BankAccount?>> _pick;
    private string _method = "Cash";

    public AccountField(bool autoPost, Func<IReadOnlyList<BankAccount>> accounts,
        Func<string, long?> defaultFor, Func<PageDialog<BankAccount>, Task<BankAccount?>> pick)
    {
        _autoPost = autoPost;
        _accounts = accounts;
        _defaultFor = defaultFor;
        _pick = pick;
    }

    /// <summary>The account the payment posts to; null leaves it to the method's default.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Label))] private long? _chosenId;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShown))] private bool _isPendingCheque;

    public bool IsShown => _autoPost && !IsPendingCheque && AccountPosting.Posts(_method);

    public string Label => _accounts().FirstOrDefault(a => a.Id == ChosenId) is { } account
        ? account.BankName + " · " + account.AccountTitle
        : "Choose account";

    /// <summary>The payment method changed: the account goes back to that method's default.</summary>
    public void SetMethod(string method)
    {
        _method = method;
        ChosenId = IsShown ? _defaultFor(method) : null;
        OnPropertyChanged(nameof(IsShown));
    }

    [RelayCommand]
    private async Task Choose()
    {
        if (await _pick(new AccountPickerDialog(_accounts(), ChosenId)) is { } picked) ChosenId = picked.Id;
    }
}

/// <summary>The list of wallet and bank accounts to post a payment to; answers the one picked.</summary>
public sealed partial class AccountPickerDialog(IReadOnlyList<BankAccount> accounts, long? current) : PageDialog<BankAccount>
{
    public override string Title => "Which account?";
    public override string Icon => "wallet";

    public IReadOnlyList<BankAccount> Accounts { get; } = accounts;
    public BankAccount? Current { get; } = accounts.FirstOrDefault(a => a.Id == current);

    [RelayCommand]
    private void Pick(BankAccount? account)
    {
        if (account is not null) Complete(account);
    }
}
