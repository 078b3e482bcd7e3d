/*
 * Wraps one statement line for display, formatting its date, unsigned amount and running balance,
 * and decides whether the supplier note it references may be cancelled.
 */
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// One line of a supplier's statement, and whether the note behind it can still be cancelled.
public sealed record LedgerRowItem(StatementLine Line, bool NoteExists)
{
    public string Type => Line.Entry.TransactionType;
    public string Description => Line.Entry.Description ?? string.Empty;

    /// <summary>
    /// Dates that LegacyDates cannot parse are shown as the raw stored text.
    /// </summary>
    public string DateText => LegacyDates.TryParse(Line.Entry.TransactionDate) is { } at
        ? Fmt.DateTime12(at)
        : Line.Entry.TransactionDate;

    public bool IsDebit => Type == "Purchase";

    /// <summary>
    /// The sign is dropped, so only the magnitude is shown.
    /// </summary>
    public string AmountText => Fmt.Money(Math.Abs(Line.Entry.Amount), null);
    public string BalanceText => "Bal: " + Fmt.Money(Line.Balance, null);

    public bool CanCancelNote => NoteExists
        && Line.Entry.ReferenceType == "supplier_note"
        && Type is "Credit Note" or "Debit Note";

    public long? NoteId => Line.Entry.ReferenceId;
}
