using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Sales;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Sales;

//
// The checkout's smaller dialogs.
//
// Each is built and discarded by the checkout; none of them reports by
// raising. Each completes with its answer instead.
//

///
/// A khata customer paying cash: credit the khata and record a receipt, or
/// just record cash received and leave the khata alone.
///
public sealed partial class AdvanceDialog : PosDialog<bool>
{
    public AdvanceDialog(CheckoutDecision.ConfirmAdvance decision) { Decision = decision; }

    public CheckoutDecision.ConfirmAdvance Decision { get; }

    public override string Title => Decision.Title;
    public override string Icon => "hand-coins";
    public override string Tone => "info";
    public override double Width => 440;

    public string Body => Decision.Body;
    public string Extra => Decision.Extra;
    public string Note => Decision.Note;

    // Keep it. Enter gets this answer.
    [RelayCommand]
    public void Keep() { Complete(true); }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Only a plain Enter keeps the cash as credit; any other key is left to the caller.
        if (key != Key.Enter || modifiers != ModifierKeys.None) return false;
        Keep();
        return true;
    }
}

///
/// Cheque number, the printed (post) date and the bank, on the way to the
/// register. The date stays editable because a cheque taken at a till may bear
/// a future date.
///
/// A cheque left without a date is taken as dated today.
///
public sealed partial class ChequeDialog : PosDialog<ChequeDetails>
{
    public ChequeDialog(CheckoutDecision.AskCheque ask, DateOnly today)
    {
        Ask = ask;
        Today = today;
    }

    public CheckoutDecision.AskCheque Ask { get; }
    public DateOnly Today { get; }

    public override string Title => "Cheque details";
    public override string Icon => "scroll-text";
    public override double Width => 440;

    public string AmountText => Fmt.Money(Ask.Amount);
    public string FromText => $"from {Ask.PartyName}";

    // The date picker's range: not before 2020, and not more than roughly two
    // years ahead.
    public DateTime FirstDate { get; } = new(2020, 1, 1);
    /// <summary>
    /// 730 days from today's midnight, e.g. today 1 Mar gives a last pickable date two years on,
    /// give or take a leap day.
    /// </summary>
    public DateTime LastDate => Today.ToDateTime(TimeOnly.MinValue).AddDays(730);

    [NotifyCanExecuteChangedFor(nameof(TakeCommand))]
    [ObservableProperty]
    private string _number = "";

    [ObservableProperty]
    private string _bank = "";

    // Left empty, the cheque is dated today.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PostDatedNote))]
    private DateTime? _chequeDate;

    [ObservableProperty]
    private string _note = "";

    public string? PostDatedNote
        => ChequeDate is { } date && DateOnly.FromDateTime(date) > Today
            ? $"Post-dated — the register will not offer it for banking until {Fmt.Date(date)}."
        : null;

    public string KhataNote =>
        "The khata stays as it is until this cheque clears. Mark it cleared in the Cheque Register when the money arrives.";

    /// <summary>
    /// Only the number is required; the bank and note may stay empty. Whitespace alone does not
    /// count as a number.
    /// </summary>
    private bool CanTake() => Number.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanTake))]
    public void Take()
    {
        Complete(new ChequeDetails(
            Number: Number.Trim(),
            Bank: Bank.Trim(),
            ChequeDate: DateOnly.FromDateTime(ChequeDate ?? Today.ToDateTime(TimeOnly.MinValue)),
            Notes: Num.Blank(Note)));
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (key != Key.Enter || modifiers != ModifierKeys.None) return false;
        // Enter is swallowed even when the number is empty, so it cannot fall through to the till
        // while the dialog is open.
        if (CanTake()) Take();
        return true;
    }
}

///
/// Which account a payment method pays into.
///
/// The answer is the account chosen; nothing means the picker was escaped.
///
public sealed partial class AccountPickerDialog : PosDialog<BankAccount>
{
    private int _highlight;

    public AccountPickerDialog(
        string method, IReadOnlyList<BankAccount> accounts, long? current)
    {
        Method = method;
        Rows = accounts
            .Select((a, i) => new AccountRow(a, i, a.Id == current))
            .ToList();

        // FindIndex gives -1 when no row is the current account, so Max lifts it to the first row.
        // With no rows at all it is still 0, which the Enter check rejects.
        _highlight = Math.Max(0, Rows.ToList().FindIndex(r => r.IsCurrent));
        Highlight(_highlight);
    }

    public string Method { get; }
    public IReadOnlyList<AccountRow> Rows { get; }

    public override string Title => $"{Method} — which account?";
    public override string Icon => "landmark";
    public override double Width => 460;

    public bool IsEmpty => Rows.Count == 0;
    public string EmptyText =>
        "No wallet or bank account added yet, so this payment cannot be posted to one.";

    [RelayCommand]
    public void Pick(AccountRow? row) { if (row is not null) Complete(row.Account); }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (modifiers != ModifierKeys.None) return false;

        if (key is Key.Down or Key.Up)
        {
            // Up and Down are claimed even when the list is empty, so the arrows never reach the
            // window behind the picker.
            Highlight(PosDialog.Move(_highlight, Rows.Count, key));
            return true;
        }
        // Enter picks only when the highlight names a real row; with an empty list the index stays
        // 0 and Enter falls through unhandled.
        if (key == Key.Enter && _highlight >= 0 && _highlight < Rows.Count)
        {
            Pick(Rows[_highlight]);
            return true;
        }

        return false;
    }

    private void Highlight(int index)
    {
        _highlight = index;
        // Highlight is kept on the rows themselves so each row can bind its own look; exactly one
        // row matches the index, none when the list is empty.
        foreach (var row in Rows) row.IsHighlighted = row.Index == index;
    }

    public sealed partial class AccountRow(BankAccount account, int index, bool current) : ObservableObject
    {
        public BankAccount Account { get; } = account;
        public int Index { get; } = index;
        public bool IsCurrent { get; } = current;

        [ObservableProperty]
        private bool _isHighlighted;

        public string Title => $"{Account.BankName} — {Account.AccountTitle}";
        public string Details => $"{(Account.IsWallet ? "Wallet" : "Bank")}  ·  {Account.MaskedNumber}";
        public string Icon => Account.IsWallet ? "wallet" : "landmark";
    }
}

///
/// What a completed sale put on the slip, fixed into plain text at the
/// moment of sale.
///
public sealed record CompletedLine(string Name, string Qty, string Price, string Total, string? Discount);

///
/// The prompt at the end of a sale: what was sold and what is still owed.
/// Enter or Esc moves on to a new sale.
///
/// This is not a decision with a meaningful answer; dismissing it is how the
/// shopkeeper moves on to the next customer, so both keys do the same thing.
///
public sealed partial class CompletedSaleDialog : PosDialog<bool>
{
    public CompletedSaleDialog(
        Sale sale, ReceiptBalances? balances, IReadOnlyList<string> followUps, IReadOnlyList<string> pending,
        ReceiptPrint print)
    {
        Sale = sale;
        Balances = balances;
        // Printing is handed in rather than looked up here, so this dialog
        // stays a view of a sale.
        Print = print ?? throw new ArgumentNullException(nameof(print));
        FollowUps = followUps;
        Pending = pending;

        Lines = sale.Items.Select(i => new CompletedLine(
            Name: i.ProductName,
            Qty: $"{Fmt.Qty(i.DisplayQuantity)} {(i.IsLoose ? "Kg" : i.UnitType ?? "")}".Trim(),
            Price: Fmt.Money(i.SalePrice),
            Total: Fmt.Money(i.Total),
            Discount: i.Discount > 0 ? $"Disc: {Fmt.Money(i.Discount)}/{(i.IsLoose ? "Kg" : "unit")}" : null))
        .ToList();
    }

    public Sale Sale { get; }
    public ReceiptPrint Print { get; }
    public ReceiptBalances? Balances { get; }
    public IReadOnlyList<CompletedLine> Lines { get; }
    public IReadOnlyList<string> FollowUps { get; }
    public IReadOnlyList<string> Pending { get; }

    public override string Title => "Sale Completed!";
    public override string Subtitle => $"Invoice: {Sale.InvoiceNumber}";
    public override string Icon => "circle-check";
    public override string Tone => "success";
    public override double Width => 820;

    public string InvoiceNumber => Sale.InvoiceNumber;

    // Which of the three sales this was (Cash / Credit / Partial).
    public string TypeLabel => Sale.SaleType switch
    {
        "Credit" => "Credit Sale",
        "Partial" => "Partial Payment",
        _ => "Cash Sale",
    };

    public string TypeTone => Sale.SaleType switch
    {
        "Credit" => "warning",
        "Partial" => "info",
        _ => "success",
    };

    public string When => Sale.SaleDateValue is { } at
        ? Fmt.DateTime12(at)
        : Sale.SaleDate;

    /// <summary>
    /// A null or empty name shows as a walk-in.
    /// </summary>
    public string CustomerText => Sale.CustomerName is { Length: > 0 } n ? n : "Walk-in Customer";

    // The method, and which account its money settled into where the sale
    // names one.
    public string PaymentText => Sale.AccountLabel is { Length: > 0 } account
        ? $"{Sale.PaymentMode} → {account}"
        : Sale.PaymentMode;
    public string SubtotalText => Fmt.Money(Sale.Subtotal);

    public bool HasDiscount => Sale.Discount > 0;
    public string DiscountText => $"−{Fmt.Money(Sale.Discount)}";

    public bool HasTax => Sale.Tax > 0;
    public string TaxText => Fmt.Money(Sale.Tax);

    public string TotalText => Fmt.Money(Sale.Total);
    public string PaidText => Fmt.Money(Sale.PaidAmount);

    /// <summary>
    /// Only a positive balance is shown; zero or a negative balance hides the line.
    /// </summary>
    public bool HasBalance => Sale.Balance > 0;
    public string BalanceText => Fmt.Money(Sale.Balance);

    // Tendered more than a bill above zero.
    public bool HasChange => Sale.PaidAmount > Sale.Total && Sale.Total > 0;
    public string ChangeText => Fmt.Money(Sale.PaidAmount - Sale.Total);

    public bool HasBalances => Balances is not null;
    /// <summary>
    /// Previous and current balances are empty text when no balances were handed in; HasBalances
    /// hides them then.
    /// </summary>
    public string PreviousText => Balances is { } b ? Fmt.Money(b.Previous) : "";
    public string CurrentText => Balances is { } b ? Fmt.Money(b.Current) : "";

    public bool HasFollowUps => FollowUps.Count > 0;

    public bool HasPending => Pending.Count > 0;

    public string Hint => $"Enter or Esc: new sale  ·  P: 80mm  ·  A: A4  ·  S: share PDF";

    [RelayCommand]
    public void NewSale() { Complete(true); }

    /// <summary>
    /// Escape completes with the same answer as Enter, so dismissing the prompt always moves on to
    /// a new sale.
    /// </summary>
    public override void Cancel() { Complete(true); }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Any modifier hands the key back, so Ctrl or Alt combinations reach the till rather than
        // the print keys.
        if (modifiers != ModifierKeys.None) return false;

        if (key == Key.Enter)
        {
            NewSale();
            return true;
        }

        // The print keys are shared with the till's own, rather than this
        // dialog having shortcuts of its own.
        return PrintKeys.Handle(Print, key);
    }
}

///
/// The keymap, as a reference. It is a lookup, not an action the till runs:
/// Enter or F1 closes it.
///
/// The rows are PosKeyMap.Help, so the list cannot drift out of step with it.
///
public sealed class ShortcutHelpDialog : PosDialog<bool>
{
    public override string Title => "Keys at the till";
    public override string Subtitle => "Every action can be reached from the keyboard";
    public override string Icon => "keyboard";
    public override double Width => 900;

    // One shortcut table, so the help card cannot drift out of step with
    // the visible shortcut hints.
    public IReadOnlyList<PosShortcut> Shortcuts => PosKeyMap.Help;

    // Two columns of shortcut groups.
    public IReadOnlyList<IReadOnlyList<PosShortcutGroup>> Columns { get; } =
    [
        PosKeyMap.HelpGroups.Where(g => g.Group is PosKeyGroup.Primary or PosKeyGroup.Working).ToList(),
        PosKeyMap.HelpGroups.Where(g => g.Group is PosKeyGroup.Utility or PosKeyGroup.SetupGroup).ToList(),
    ];

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Only plain Enter or F1 closes the card; every other key is passed on.
        if ((key == Key.Enter || key == Key.F1)
            && modifiers == ModifierKeys.None)
        {
            Complete(true);
            return true;
        }
        return false;
    }
}
