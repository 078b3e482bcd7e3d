/*
 * View model for a dialog that records a manual bank entry in one direction, either "in" or out.
 * The constructor fixes the account, direction and opening moment, and builds the display strings
 * and category chips. The user then edits the date, amount, reference and notes, and may pick at
 * most one chip. Validate only accepts a positive parsed amount. Save packs everything into a
 * BankEntryInput and hands it to the supplied callback.
 */
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Banking;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Banking;

/// <summary>Add a manual entry — money in or money out (reuses FormDialog.xaml).</summary>
public sealed partial class EntryDialog : FormDialog
{
    readonly Action<BankEntryInput> _save;
    readonly DateTime _now;

    public EntryDialog(BankAccount account, string direction, DateTime now, string symbol,
        Action<BankEntryInput> save)
    {
        Account = account;
        Direction = direction;
        _now = now;
        // Starting at midnight of the opening moment makes the picker open on today and keeps
        // IsBackDated false until the user changes it.
        _date = now.Date;
        AccountLine = account.BankName + " — " + account.AccountTitle;
        BalanceText = Fmt.Money(account.Balance, symbol);
        AmountLabel = "Amount (" + symbol + ")";
        Chips = BankEntryCategories.For(direction).Select(c => new ChoiceChip(c, c)).ToList();
        _save = save;
    }

    public BankAccount Account { get; }
    public string Direction { get; }
    /// <summary>
    /// Any direction other than exactly "in" is treated as money out in every label below.
    /// </summary>
    public bool IsIn => Direction == "in";
    public override string Title => IsIn ? "Money In" : "Money Out";
    public override string Icon => IsIn ? "arrow-down-left" : "arrow-up-right";
    public override string Tone => IsIn ? "success" : "danger";
    public override double Width => 500;
    public override string? SubmitLabel => IsIn ? "Add Money In" : "Add Money Out";

    public string AccountLine { get; }
    public string BalanceText { get; }
    public string AmountLabel { get; }
    public IReadOnlyList<ChoiceChip> Chips { get; }

    /// <summary>Today's date, as of when the dialog opened.</summary>
    public DateTime Today => _now.Date;

    /// <summary>How far back the date picker reaches.</summary>
    public DateTime FirstDate => new(_now.Year - 10, 1, 1);

    /// <summary>True once the date is anything but today.</summary>
    public bool IsBackDated => (Date ?? Today).Date != Today;

    public string DateCaption => IsBackDated ? "Back-dated entry" : "Date the money moved";

    /// <summary>
    /// Changing Date also raises change notifications for IsBackDated and DateCaption, so the
    /// caption follows the picker; a null date counts as today.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBackDated), nameof(DateCaption))]
    DateTime? _date;
    [ObservableProperty] string _amountText = string.Empty;
    [ObservableProperty] string _reference = string.Empty;
    [ObservableProperty] string _notes = string.Empty;

    /// <summary>
    /// This toggles a chip: clicking the selected chip clears it, and clicking another clears all
    /// chips before selecting that one, so at most one stays selected; a null chip is ignored.
    /// </summary>
    [RelayCommand]
    void Pick(ChoiceChip? chip)
    {
        if (chip == null) return;
        // The state is read before the loop, because the loop also resets this chip.
        var on = !chip.IsSelected;
        foreach (var c in Chips) c.IsSelected = false;
        chip.IsSelected = on;
    }

    protected override bool Validate()
    {
        // Text that cannot be parsed, zero and negative amounts all fail with an error under the
        // "amount" key.
        if (Num.Parse(AmountText) is not { } amount || amount <= 0)
        {
            Errors.Set("amount", "Enter the amount");
            return false;
        }
        return true;
    }

    protected override void Save()
    {
        // A cleared date falls back to Today, and any time of day is dropped.
        var on = Date?.Date ?? Today;
        _save(new BankEntryInput(
            Account.Id,
            Direction,
            Num.Parse(AmountText)!.Value,
            BankService.EntryDate(DateOnly.FromDateTime(on), _now),
            Chips.FirstOrDefault(c => c.IsSelected)?.Key,
            Reference,
            Notes));
    }

    /// <summary>
    /// Only the amount and transaction date fields are reported as shown.
    /// </summary>
    protected override bool FieldShown(string field) => field is "amount" or "txn_date";
}
