using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Payments;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>One paying method and the account it settles into. The activation switch owns whether the set takes effect; this owns which account — so a clerk activates once and can still re-point a method without visiting the Banking module.</summary>
public sealed partial class AccountMappingRow : ObservableObject
{
    private readonly Func<string, long?, Task> _save;
    private bool _loading;

    public AccountMappingRow(
        string method, IReadOnlyList<AccountChoice> choices, long? mapped, Func<string, long?, Task> save)
    {
        Method = method;
        Choices = choices;
        _save = save;
        // Guards the initial assignment so that loading the saved mapping is not written straight
        // back as a save.
        _loading = true;
        // An unknown or missing account id falls back to the first choice; choices must not be
        // empty, or indexing it throws.
        _selected = choices.FirstOrDefault(c => c.Id == mapped && mapped.HasValue) ?? choices[0];
        _loading = false;
    }

    public string Method { get; }
    public IReadOnlyList<AccountChoice> Choices { get; }

    [ObservableProperty]
    private AccountChoice _selected;

    partial void OnSelectedChanged(AccountChoice value)
    {
        // Fire-and-forget: the save is not awaited, so a failing save is not observed here and
        // rapid re-selections can overlap.
        if (!_loading) _ = _save(Method, value.Id);
    }
}

/// <summary>One choice on an account picker. Id is null for "ask every time" — never-remember, which is the default and the reason a method can lose its mapping.</summary>
public sealed record AccountChoice(long? Id, string Label)
{
    /// <summary>
    /// A single shared instance, so a picker can use it as a fixed entry.
    /// </summary>
    public static AccountChoice AskEveryTime { get; } = new(null, "Ask every time");

    /// <summary>
    /// An account with an empty title shows the bank name alone, for example "Bank" rather than
    /// "Bank — ".
    /// </summary>
    public static AccountChoice Of(BankAccount account) =>
        new(account.Id, account.AccountTitle.Length == 0
            ? account.BankName
            : $"{account.BankName} — {account.AccountTitle}");

    /// <summary>
    /// Pickers that render items by ToString show the label instead of the record's member dump.
    /// </summary>
    public override string ToString() => Label;
}
