namespace QuavaRix.Desktop.ViewModels.Cheques;

using global::System.Diagnostics.CodeAnalysis;
using global::CommunityToolkit.Mvvm.ComponentModel;
using global::CommunityToolkit.Mvvm.Input;
using global::QuavaRix.Domain.Banking;
using global::QuavaRix.Desktop.ViewModels.BackOffice;
using global::System.Collections.Generic;

/// <summary>
/// How a passing cheque cleared. Asked at the moment of clearing, not at capture,
/// because a cheque is most often banked and cleared later — asking for the account
/// up front would slow down the job of taking the cheque in.
/// </summary>
public sealed partial class ClearChequeDialog : FormDialog
{
    public ChequeCard Card { get; }
    public IReadOnlyList<BankAccount> Accounts { get; }
    public bool HasAccounts => Accounts.Count > 0;
    public string DepositSubtitle { get; }
    [NotifyPropertyChangedFor(nameof(CanSubmit))] [ObservableProperty] private bool _deposited;
    [NotifyPropertyChangedFor(nameof(CanSubmit))] [ObservableProperty] private BankAccount? _account;

    public bool AsCash => !Deposited;

    private readonly global::System.Action<long?> _clear;

    public ClearChequeDialog(ChequeCard card, IReadOnlyList<BankAccount> accounts, global::System.Action<long?> clear)
    {
        Card = card;
        Accounts = accounts;
        // Worked out once from the account count, because the list is fixed for the dialog's life.
        DepositSubtitle = global::QuavaRix.Domain.Cheques.ChequeRegisterRules.DepositSubtitle(accounts.Count);
        _clear = clear;
    }

    public override string Title => "How did it clear?";
    public override string Subtitle => $"{Card.Number} · {Card.Party} · {Card.Amount}";
    public override string Icon => "circle-check";
    public override string Tone => "success";
    public override double Width => 440;
    public override string SubmitLabel => "Mark cleared";
    /// <summary>
    /// Cash needs nothing more. A deposit can only be submitted once an account is picked, so Save
    /// never sends a deposit without an account id.
    /// </summary>
    public override bool CanSubmit => !Deposited || Account is not null;

    [RelayCommand]
    private void Choose(string how)
    {
        // No account to go with it — leave it as cash rather than leaving the dialog
        // offering a choice there is no way to make good on. Asking for an account is
        // what this dialog is for; inventing one is not.
        if (how == "account" && !HasAccounts)
        {
            return;
        }

        Deposited = how == "account";
    }

    /// <summary>
    /// Sends null for cash and the picked account's id for a deposit. An account picked and then
    /// switched back to cash is dropped here, not sent.
    /// </summary>
    protected override void Save() => _clear(Deposited ? Account?.Id : null);

    partial void OnDepositedChanged(bool value)
    {
        // AsCash is computed from Deposited and raises no change of its own, so it is announced
        // here each time the flag flips.
        OnPropertyChanged("AsCash");
    }
}
