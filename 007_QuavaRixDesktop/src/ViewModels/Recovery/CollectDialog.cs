using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static QuavaRix.Desktop.ViewModels.Parties.AccountPickDialog;

namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>
/// The full add-money sheet, on top of a khata page.
///
/// It shows what is owed, quick amounts, the account the money reached, and
/// how the khata will move — so the person standing at the counter sees the
/// outcome before they press the button.
/// </summary>
public sealed partial class CollectDialog : KhataFormDialog<CollectRequest>
{
    private readonly Func<string, long?> _defaultAccount;
    private readonly Func<long, BankAccount?> _account;
    private readonly IReadOnlyList<OpenBill> _bills;

    public CollectDialog(
        Customer customer,
        bool chequeModule,
        bool autoPost,
        bool canManageSettings,
        IReadOnlyList<BankAccount> accounts,
        Func<string, long?> defaultAccount,
        IReadOnlyList<OpenBill> bills)
    {
        Customer = customer;
        ChequeModule = chequeModule;
        AutoPost = autoPost;
        CanManageSettings = canManageSettings;
        Accounts = accounts;
        _defaultAccount = defaultAccount;
        // The lookup reads the same list exposed as Accounts, so an account id only resolves if it
        // is in that list.
        _account = id => accounts.FirstOrDefault(a => a.Id == id);
        _bills = bills;
        Methods = KhataText.Methods(chequeModule);
        // Marks the starting method, Cash, as selected among the choices built just above.
        SyncMethods();
    }

    public Customer Customer { get; }
    public bool ChequeModule { get; }
    public bool AutoPost { get; }
    public bool CanManageSettings { get; }
    public IReadOnlyList<BankAccount> Accounts { get; }

    public decimal Pending => Customer.Balance;
    public override string Title => RecoveryRules.DialogTitle(Pending);
    public override string Subtitle => Customer.Name;
    public override string Icon => "wallet";
    public override double Width => 500;

    public string PendingLabel => RecoveryRules.PendingLabel(Pending);
    public string PendingSub => Pending > 0 ? "Customer owes this amount"
        : Pending < 0 ? "You are holding this money for the customer" : "Nothing owed either way";
    public string PendingText => Fmt.Money(Math.Abs(Pending));
    /// <summary>
    /// A zero balance counts as success along with money held for the customer.
    /// </summary>
    public string PendingTone => Pending > 0 ? "danger" : "success";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Amount), nameof(OffersWriteOff), nameof(WriteOffText),
        nameof(KhataAfterText), nameof(AdvanceText), nameof(HasPreview)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _amountText = string.Empty;

    public decimal? Amount => Num.Parse(AmountText);
    public string Symbol => Fmt.CurrencySymbol;

    [RelayCommand]
    private void Quick(string fraction)
    {
        if (decimal.TryParse(fraction, NumberStyles.Number, CultureInfo.InvariantCulture, out var f)
            && RecoveryRules.QuickAmount(Pending, f) is { } amount)
            AmountText = amount;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsAccount), nameof(ShownAccount),
        nameof(AccountText), nameof(AccountIcon), nameof(AccountMissing), nameof(NoAccounts), nameof(MethodNote))]
    private string _method = "Cash";

    /// <summary>The account the person chose, where one was chosen at all.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShownAccount), nameof(AccountText), nameof(AccountIcon), nameof(AccountMissing))]
    private long? _accountId;

    [ObservableProperty] private string _note = "Payment received";

    public IReadOnlyList<MethodChoice> Methods { get; }

    [RelayCommand]
    public void PickMethod(string method)
    {
        // A null or repeated method returns early, so picking the current method again does not
        // drop the chosen account.
        if (method == null || method == Method) return;
        Method = method;
        // A change of method picks its own account, so a choice from the last
        // one can never answer a question that was not asked.
        AccountId = null;
        SyncMethods();
    }

    private void SyncMethods()
    {
        foreach (var m in Methods) m.IsSelected = m.Method == Method;
    }

    /// <summary>Whether this method puts money somewhere worth naming.</summary>
    public bool ShowsAccount => AccountPosting.AsksForAccount(Method, AutoPost, ChequeModule);

    /// <summary>The account the money will reach — the chosen one, else the method's default.</summary>
    public BankAccount? ShownAccount
    {
        get
        {
            // The chosen account wins over the method's default; an id that matches no registered
            // account yields null, the same as having none.
            if ((AccountId ?? _defaultAccount(Method)) is not { } id) return null;
            return _account(id);
        }
    }

    public string? AccountText => ShownAccount is { } a ? "→ " + a.BankName + " — " + a.AccountTitle : null;
    public string AccountIcon => ShownAccount is { IsWallet: true } ? "smartphone" : "landmark";

    /// <summary>The method takes money into an account but none is registered to take it.</summary>
    public bool AccountMissing => ShowsAccount && ShownAccount is null && Accounts.Count > 0;
    /// <summary>
    /// NoAccounts and AccountMissing are mutually exclusive: one covers an empty account list, the
    /// other a list where no account was chosen or defaulted.
    /// </summary>
    public bool NoAccounts => ShowsAccount && Accounts.Count == 0;
    public static string NoAccountsText => EmptyText;

    /// <summary>Why the chosen method changes what this sheet asks.</summary>
    public string? MethodNote => Method switch
    {
        _ when Method == "Cheque" && ChequeModule =>
            "The khata does not move until this cheque clears. You will be asked for its number next, and it goes into the Cheque Register.",
        _ when PaymentMethods.IsBanked(Method) =>
            "This money will not be counted in the cash drawer at day close, because it did not go into it.",
        _ => null,
    };

    /// <summary>
    /// Accounts whose bank name equals the method name sort first, with the original order kept
    /// among equals because the sort is stable. The list is rebuilt on each read, which is why
    /// opening the picker raises its change.
    /// </summary>
    public IReadOnlyList<AccountRow> AccountRows =>
        Accounts.OrderByDescending(a => string.Equals(a.BankName, Method, StringComparison.Ordinal))
            .Select((a, i) => new AccountRow(a, i, a.Id == ShownAccount?.Id)).ToList();

    [ObservableProperty] private bool _isPickingAccount;

    [RelayCommand]
    private void ToggleAccounts() { IsPickingAccount = !IsPickingAccount; OnPropertyChanged(nameof(AccountRows)); }

    [RelayCommand]
    public void ChooseAccount(AccountRow row)
    {
        if (row == null) return;
        AccountId = row.Account.Id;
        IsPickingAccount = false;
    }
    [ObservableProperty] private bool _writeOffRest;

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Where the account list is open, Escape closes the list rather than
        // the sheet — the user is backing out of the choice, not the payment.
        if (key == Key.Escape && IsPickingAccount) { IsPickingAccount = false; return true; }
        // Alt+1 to Alt+6 pick methods in list order; the Count check ignores digits past the last
        // method when fewer than six are shown.
        if (modifiers == ModifierKeys.Alt && key >= Key.D1 && key <= Key.D6
            && key - Key.D1 < Methods.Count)
        { PickMethod(Methods[key - Key.D1].Method); return true; }
        return false;
    }

    /// <summary>Whether clearing the rest is worth offering for this amount.</summary>
    public bool OffersWriteOff => RecoveryRules.OffersWriteOff(Pending, Amount ?? 0, CanManageSettings);

    public string WriteOffText =>
        $"Write off the remaining {Fmt.Money(Math.Max(0, Pending - (Amount ?? 0)))} " +
        $"and close this khata. It is recorded as a Write-off expense against {Customer.Name}, " +
        $"so it comes out of profit.";

    /// <summary>Whether there is anything to show, where there is nothing yet.</summary>
    public bool HasPreview => (Amount ?? 0) > 0;

    /// <summary>The khata before this collection and after it.</summary>
    public string KhataAfterText =>
        Fmt.Money(Pending) + " → " + Fmt.Money(Math.Max(0, Pending - (Amount ?? 0)));

    /// <summary>How much of the amount is over the khata, where there is any.</summary>
    public string? AdvanceText
    {
        get
        {
            // A negative balance is taken as zero, so money already held for the customer never
            // lowers the advance.
            var advance = (Amount ?? 0) - Math.Max(0, Pending);
            // The 0.005 floor keeps a sub-paisa overshoot from being shown as advance. With 1,000
            // pending and 1,250 typed, 250 is held as advance; with a negative balance the whole
            // amount counts as advance.
            return (Amount ?? 0) > 0 && advance > 0.005m
                ? Fmt.Money(advance) + " is held as advance credit"
                : null;
        }
    }

    /// <summary>
    /// Where <c>writeOffRest</c> changes nothing it is switched off rather than
    /// left to mislead — "clear the rest" beside an amount that covers it is not
    /// true.
    /// </summary>
    partial void OnAmountTextChanged(string value)
    {
        // Only a parsed amount switches this off; blank or unreadable text leaves the choice as it
        // was. With 1,000 pending, typing 1,000 or 1,200 turns it off.
        if (Amount is { } typed && typed >= Pending) WriteOffRest = false;
    }

    public override ICommand? Primary => SaveCommand;

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void Save()
    {
        if (Amount is not > 0) { Errors.Set("amount", "Enter a valid amount"); return; }
        // A chosen account is always sent; otherwise the default is sent only where the method
        // asks for an account, so cash carries no account id. The write-off is sent only while it
        // is still offered, so a tick left from a larger balance cannot clear anything.
        Complete(new CollectRequest(Amount!.Value, Method,
            AccountId ?? (ShowsAccount ? ShownAccount?.Id : null), Note,
            WriteOffRest && OffersWriteOff));
    }

    /// <summary>
    /// The same dialog again, carrying what was typed and chosen, with a message —
    /// for when the server refuses a collection.
    /// </summary>
    public CollectDialog Again(string? error = null)
    {
        // The lists and the default-account lookup are passed on unchanged, so the new sheet
        // resolves accounts exactly as this one did.
        var again = new CollectDialog(
            Customer, ChequeModule, AutoPost, CanManageSettings, Accounts, _defaultAccount, _bills)
        {
            AmountText = AmountText, Note = Note
        };
        // Method is set through PickMethod so the method tiles are reselected, and AccountId is
        // restored only afterwards because PickMethod clears it.
        again.PickMethod(Method);
        again.AccountId = AccountId;
        again.WriteOffRest = WriteOffRest;
        again.Error = error;
        return again;
    }
}
