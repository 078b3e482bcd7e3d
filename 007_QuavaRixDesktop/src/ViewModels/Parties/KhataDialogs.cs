using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using QuavaRix.Desktop.Support;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>One way of being paid, with the shortcut the keyboard puts beside it.</summary>
public sealed partial class MethodChoice : ObservableObject
{
    public MethodChoice(string method, int index)
    {
        Method = method;
        // Index is zero-based; the shortcut shown is one higher, so index 0 reads as Alt+1.
        Index = index;
    }

    public string Method { get; }
    public int Index { get; }

    /// <summary>What the button says about itself — its name, and the key that picks it, so nobody has to guess one.</summary>
    public string KeyTip => $"{Method} (Alt+{Index + 1})";

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

/// <summary>
///  Which account a payment — a wallet or a bank account — is posted to. The account is named, not assumed;
///  accounts named after the method are offered first.
/// </summary>
public sealed partial class AccountPickDialog : KhataDialog<Domain.Banking.BankAccount>
{
    private int _highlight;

    public AccountPickDialog(string method, IReadOnlyList<Domain.Banking.BankAccount> accounts, long? current)
    {
        Method = method;
        // Accounts whose bank name exactly matches the method, case included, move to the front;
        // the sort is stable, so each group keeps its given order. Row indexes follow this new
        // order.
        Rows = [.. accounts.OrderByDescending(a => string.Equals(a.BankName, method, StringComparison.Ordinal)).Select((a, i) => new AccountRow(a, i, a.Id == current))];
        // With no current account FindIndex returns -1, so the first row is highlighted; with no
        // rows the highlight sits at 0 and Enter does nothing.
        _highlight = Math.Max(0, Rows.ToList().FindIndex(r => r.IsCurrent));
        Highlight(_highlight);
    }

    /// <summary>The method being taken, named in the title.</summary>
    public string Method { get; }

    public IReadOnlyList<AccountRow> Rows { get; }

    public override string Title => $"{Method} — which account?";
    public override string Icon => "landmark";

    public override double Width => 460;

    /// <summary>No wallet or account to offer — the shop sets one up before it can be paid into.</summary>
    public bool IsEmpty => Rows.Count == 0;
    public static string EmptyText => "No wallet or bank account added yet, so this payment cannot be posted to one.";

    [RelayCommand]
    public void Pick(AccountRow? row) { if (row is not null) Complete(row.Account); }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Only bare arrow keys and Enter are handled, so Alt shortcuts still reach the page.
        if (modifiers != ModifierKeys.None) return false;
        if ((key == Key.Down || key == Key.Up) && Rows.Count > 0)
        {
            // Movement clamps at both ends rather than wrapping around.
            Highlight(key == Key.Up ? Math.Max(0, _highlight - 1) : Math.Min(Rows.Count - 1, _highlight + 1));
            return true;
        }
        // Enter picks the highlighted account itself, so Primary is not needed here.
        if (key == Key.Enter && _highlight >= 0 && _highlight < Rows.Count) { Pick(Rows[_highlight]); return true; }
        return false;
    }

    private void Highlight(int index)
    {
        _highlight = index;
        foreach (var row in Rows) row.IsHighlighted = row.Index == index;
    }

    /// <summary>One account to post the payment to.</summary>
    public sealed partial class AccountRow : ObservableObject
    {
        public AccountRow(Domain.Banking.BankAccount account, int index, bool current)
        {
            Account = account;
            Index = index;
            IsCurrent = current;
        }

        public Domain.Banking.BankAccount Account { get; }
        public int Index { get; }
        public bool IsCurrent { get; }

        /// <summary>The bank or wallet, in the words the shop names it by.</summary>
        public string Title => Account.BankName;
        public string Details => $"{Account.AccountTitle} · {Account.MaskedNumber}";

        public string Icon => Account.IsWallet ? "smartphone" : "landmark";

        [ObservableProperty]
        public partial bool IsHighlighted { get; set; }
    }
}

/// <summary>The details of the cheque a payment came in on.</summary>
public sealed partial class ChequeDetailsDialog : KhataDialog<Domain.Cheques.ChequeDetailsInput>
{
    private readonly DateTime _now;

    public ChequeDetailsDialog(decimal amount, string partyName, DateTime now)
    {
        Amount = amount;
        PartyName = partyName;
        _now = now;
    }

    public decimal Amount { get; }
    public string PartyName { get; }

    public override string Title => "Cheque details";
    public override string Icon => "scroll-text";

    public override double Width => 420;

    public string AmountText => Fmt.Money(Amount);
    public string FromText => $"from {PartyName}";

    // The dates the picker allows: from the start of 2020 up to two years ahead.
    public DateTime FirstDate => new(2020, 1, 1);
    /// <summary>
    /// The latest date is 730 days ahead, taken from the date part of now.
    /// </summary>
    public DateTime LastDate => _now.Date.AddDays(730);

    public override ICommand? Primary => TakeCommand;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TakeCommand))]
    public partial string Number { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string Bank { get; set; } = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PostDatedNote))]
    public partial DateTime? ChequeDate { get; set; }
    [ObservableProperty]
    public partial string Note { get; set; } = string.Empty;

    /// <summary>Said while the shop is still choosing the date, so nobody is surprised the money has not landed yet.</summary>
    public string? PostDatedNote => ChequeDate is { } date && date > _now.AddDays(1)
        ? $"Post-dated — the register will not offer it for banking until {Fmt.Date(date)}."
        : null;

    public static string KhataNote => "The khata stays as it is until this cheque clears. Mark it cleared in the Cheque Register when the money arrives.";

    [RelayCommand(CanExecute = nameof(CanTake))]
    public void Take() => Complete(new(Number.Trim(), Num.Blank(Bank), ChequeDate is { } date ? DateOnly.FromDateTime(date) : null, Num.Blank(Note)));

    /// <summary>
    /// A number made only of spaces does not count, which keeps Take, and so Enter, disabled.
    /// </summary>
    private bool CanTake() => Number.Trim().Length > 0;
}
