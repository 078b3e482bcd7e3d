using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.DayBook;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.DayBook;

/// <summary>
/// One amount, entered or topped up — the same dialog for both, with an optional
/// account to post it to.
/// </summary>
public sealed partial class AmountDialog : FormDialog
{
    private readonly string _title;
    private readonly string _icon;
    private readonly Action<decimal, long?> _save;

    public AmountDialog(string title, string icon, string hint, string symbol, decimal initial,
                        AccountChoice? account, Action<decimal, long?> save)
    {
        _title = title;
        _icon = icon;
        Hint = hint;
        AmountLabel = "Amount (" + symbol + ")";
        // The field is set directly, so building the dialog raises no change notification.
        _amountText = DayBookRules.AmountPrefill(initial);
        Account = account;
        _save = save;
    }

    /// <summary>
    /// The account the movement lands in, when the caller offers a choice.
    /// </summary>
    public AccountChoice? Account { get; }

    public override string Title => _title;
    public override string Icon => _icon;
    public override double Width => 440;

    public string Hint { get; }
    public string AmountLabel { get; }

    [ObservableProperty] private string _amountText;

    /// <summary>
    /// Surrounding spaces alone read as a blank field, and so as zero; text that does not parse
    /// gives null.
    /// </summary>
    public decimal? Amount => AmountText.Trim().Length == 0 ? 0 : Num.Parse(AmountText);

    // A blank field reads as zero; only text that is not a number is refused.
    protected override bool Validate()
    {
        if (Amount is null)
        {
            Errors.Set("amount", "Enter the amount in figures, e.g. 5000.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Validate has turned away a null amount, so the value is present; with no account choice the
    /// account is null.
    /// </summary>
    protected override void Save() => _save(Amount!.Value, Account?.Reported);

    protected override bool FieldShown(string field) => field == "amount";
}
