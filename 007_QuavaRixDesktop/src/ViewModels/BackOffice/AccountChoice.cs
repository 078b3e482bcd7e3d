using System.Collections.Generic;
using System.Linq;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Payments;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.BackOffice;

/// <summary>
/// One selectable option, already in the words the screen prints.
/// </summary>
/// <param name="Id">The account's id.</param>
/// <param name="BankName">The wallet or bank's name.</param>
/// <param name="Detail">The account title and masked number, joined by a dot.</param>
/// <param name="Glyph">The icon that stands for it.</param>
/// <param name="IsSelected"><c>true</c> for the account currently chosen.</param>
public sealed record AccountOption(long Id, string BankName, string Detail, string Glyph, bool IsSelected);

/// <summary>
/// The control that asks WHERE a payment's money went.
/// </summary>
/// <remarks>
///     It carries its own visibility rule: it is shown only for a method that posts to
///     an account, and only while posting is switched on or the caller asked for it to
///     be shown regardless. It opens in place rather than as a dialog.
/// </remarks>
public sealed partial class AccountChoice : ObservableObject
{
    /// <summary>
    /// The hint beside the control while no account is switched on.
    /// </summary>
    public const string NoAccountsHint = "No wallet or bank account added yet, so this payment cannot be posted to one.";

    /// <summary>
    /// Held as given and never copied, so the caller's list is the one read on every query; an
    /// empty list leaves HasAccounts false and every option list empty.
    /// </summary>
    private readonly IReadOnlyList<BankAccount> _accounts;
    private readonly bool _enabled;
    private readonly bool _showWhenDisabled;

    /// <summary>
    /// A null selected opens on the method's default from shownDefault; with no shownDefault as
    /// well, nothing is shown as chosen until the cashier picks.
    /// </summary>
    public AccountChoice(
        IReadOnlyList<BankAccount> accounts,
        bool autoPostEnabled,
        string method,
        long? selected = null,
        bool showWhenDisabled = false,
        System.Func<string, long?>? shownDefault = null)
    {
        // The method goes straight into the backing field, so OnMethodChanged does not run here
        // and a selected id passed in survives construction.
        _accounts = accounts;
        _enabled = autoPostEnabled;
        _showWhenDisabled = showWhenDisabled;
        _method = method;
        _selectedId = selected;
        _shownDefault = shownDefault;
    }

    /// <summary>
    /// What the screen shows, and what it reports: the cashier's pick, or — while nothing
    /// is picked — the default account for the chosen method.
    /// </summary>
    private long? ShownId => SelectedId ?? _shownDefault?.Invoke(Method);

    /// <summary>
    /// <c>true</c> when the method posts to an account and posting is switched on, or the
    /// control is to be shown regardless.
    /// </summary>
    public bool IsShown => AccountPosting.Posts(Method) && (_enabled || _showWhenDisabled);

    /// <summary>
    /// <c>true</c> with accounts to choose among.
    /// </summary>
    public bool HasAccounts => _accounts.Count > 0;

    /// <summary>
    /// The chosen account, or <c>null</c>.
    /// </summary>
    public BankAccount? Chosen => _accounts.FirstOrDefault(a => a.Id == ShownId);

    /// <summary>
    /// <c>true</c> once there is an account to post to.
    /// </summary>
    public bool HasChosen => Chosen is not null;

    /// <summary>
    /// What the drawer says: which account, or that one must be chosen.
    /// </summary>
    public string Label => Chosen is { } a
        ? "→ " + a.BankName + (a.AccountTitle.Length == 0 ? string.Empty : " — " + a.AccountTitle)
        : "Choose where this money went";

    /// <summary>
    /// The drawer's button.
    /// </summary>
    public string ActionLabel => Chosen is null ? "Choose" : "Change";

    /// <summary>
    /// <c>brand</c> once chosen, <c>warning</c> while one is required.
    /// </summary>
    public string Tone => Chosen is null ? "warning" : "brand";

    /// <summary>
    /// <c>circle-alert</c> while one is required, so the colour is not the only
    /// word for it. <c>smartphone</c> for a wallet, <c>landmark</c> for
    /// a bank.
    /// </summary>
    public string Glyph => Chosen is null ? "circle-alert"
        : Chosen.IsWallet ? "smartphone" : "landmark";

    /// <summary>
    /// The heading above the drawer's list: the method's name, then the question.
    /// </summary>
    public string ListTitle => PaymentMethods.Normalise(Method) + " — which account?";

    /// <summary>
    /// The accounts to choose among, the method's own first.
    /// </summary>
    public IReadOnlyList<AccountOption> Options
    {
        // Rebuilt on every read, so IsSelected follows the current pick without the list being
        // kept in step by hand.
        get
        {
            // Normalised once, so an account whose bank name matches the method, in any letter
            // case, sorts first; OrderBy is stable, so the rest keep the caller's order.
            var method = PaymentMethods.Normalise(Method);
            return _accounts
                .OrderBy(a => string.Equals(a.BankName, method, System.StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .Select(a => new AccountOption(
                    a.Id,
                    a.BankName,
                    string.Join(" · ", new[] { a.AccountTitle, a.MaskedNumber }.Where(t => t.Length > 0)),
                    a.IsWallet ? "smartphone" : "landmark",
                    a.Id == ShownId))
                .ToList();
        }
    }

    /// <summary>
    /// Which account to report against the sale — the cashier's pick or the method's
    /// default — or <c>null</c> while the control is not shown.
    /// </summary>
    public long? Reported => IsShown ? ShownId : null;

    /// <summary>
    /// The method's name. Switching the method forgets the pick and closes any open
    /// drawer, or the receipt would lie about where the money went.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShown), nameof(ListTitle), nameof(Options))]
    private string _method;

    /// <summary>
    /// Options is in this list because each option's IsSelected compares against the shown id.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Chosen), nameof(Label), nameof(ActionLabel), nameof(Tone),
        nameof(Glyph), nameof(Options), nameof(HasChosen))]
    private long? _selectedId;

    [ObservableProperty]
    private bool _isOpen;

    /// <summary>
    /// The default an unchosen account falls back to, asked by method.
    /// </summary>
    private readonly System.Func<string, long?>? _shownDefault;

    /// <summary>
    /// Opens or closes the drawer in place; nothing is chosen until Pick runs.
    /// </summary>
    [RelayCommand]
    private void Toggle() => IsOpen = !IsOpen;

    [RelayCommand]
    private void Pick(AccountOption? option)
    {
        // A null option, as from a command fired with no parameter, leaves both the pick and the
        // drawer as they are.
        if (option is null)
        {
            return;
        }

        SelectedId = option.Id;
        IsOpen = false;
    }

    /// <summary>
    /// Chosen, Label and the rest depend on ShownId, which the default lookup moves with the method
    /// even when SelectedId was already null, so they are raised here and not only through
    /// SelectedId's own notifications.
    /// </summary>
    partial void OnMethodChanged(string value)
    {
        // Clearing the pick falls back to the new method's default, not to the old method's
        // account.
        SelectedId = null;
        IsOpen = false;
        OnPropertyChanged(nameof(Chosen));
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(Tone));
        OnPropertyChanged(nameof(Glyph));
        OnPropertyChanged(nameof(HasChosen));
    }
}
