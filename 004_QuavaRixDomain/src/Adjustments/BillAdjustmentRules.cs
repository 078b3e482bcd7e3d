using QuavaRix.Core;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Adjustments;

/// <summary>what the bill says right now — enough for the rules, so this class never reads the database.</summary>
/// <param name="CustomerId">null = no khata on this bill: a walk-in sale carries a name but no ledger balance.</param>
/// <param name="PaidFromAdvance">the bill was settled out of the customer's AdvanceBalance</param>
/// <param name="Returned">value already taken back against this bill</param>
/// <param name="Adjusted">net effect of the adjustments already made to it</param>
public sealed record BillFigures(
    decimal Total,
    decimal Paid,
    decimal Balance,
    long? CustomerId,
    bool PaidFromAdvance,
    decimal Returned,
    decimal Adjusted)
{
    /// <summary>what the bill is worth now: the bill total LESS value already taken back, plus the adjustments made.</summary>
    public decimal Worth => Total - Returned + Adjusted;
}

/// <summary>
/// The Bill Adjustment rules, one place so the panel, the slip previews and the repository cannot disagree.
/// <para>
/// Down on a paid bill can hand cash back ("Cash"); down or up on anything else is a debit/credit note
/// onto the khata ("Khata").<br/>
/// A bill that goes up can never be settled in cash: the cash is refused.
/// A bill with no customer has no khata: the khata channel is refused.
/// </para>
/// </summary>
public static class BillAdjustmentRules
{
    public const string NothingToAdjust = "Change a rate or enter an amount: nothing would change on this bill.";
    public const string ReasonRequired = "Write why the bill is adjusted (it is printed and kept in the audit).";
    public const string NeedsCustomer = "This walk-in bill has no khata: it can only go down, with the cash handed back.";
    public const string CashOnlyDown = "Cash can only be handed back when the bill goes down. A bill that goes up goes on the khata.";
    public const string CashFromAdvance = "This bill was paid from the customer's advance, not at the counter, so there is no cash to hand back. Use the khata.";

    public const string CancelReasonRequired = "Write why the note is cancelled (it is printed on the cancelling note and kept in the audit).";
    public const string CancelReverse = "This note cancels an earlier one, so it cannot be cancelled itself. Make a new adjustment instead.";

    /// <summary>a Cash note handed money back over the counter: cancelling it would take that cash in again,
    /// and a note never takes cash in.</summary>
    public const string CancelCash = "This note handed cash back to the customer. Cancelling it would take that cash in again, and a note never takes cash in. Make a debit note on the khata instead.";

    /// <summary>why <paramref name="draft"/> cannot be applied to <paramref name="bill"/>, or null.</summary>
    public static string? Refusal(BillAdjustmentDraft draft, BillFigures bill)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(bill);

        decimal amount = draft.Amount;
        if (amount == 0) return NothingToAdjust;
        if (string.IsNullOrWhiteSpace(draft.Reason)) return ReasonRequired;
        // Only negative rates are refused; a rate of zero is allowed.
        if (draft.Lines.Any(l => l.NewRate < 0)) return "A rate cannot be below zero.";
        // The 0.001 margin lets a fall equal to the worth pass despite rounding, e.g. worth
        // 999.9995 with a fall of 1000.
        if (amount < 0 && -amount > bill.Worth + 0.001m)
            return $"The bill is worth Rs. {bill.Worth.ToStringAsFixed(0)} now; it cannot go down by more than that.";

        // Cash needs no customer, which is how a walk-in bill can still go down.
        if (draft.Mode == "Cash")
        {
            if (amount > 0) return CashOnlyDown;
            // A bill settled from the advance took no cash at the counter, so there is nothing in
            // the drawer to give back.
            if (bill.PaidFromAdvance) return CashFromAdvance;
            // Cash back is capped by what was paid, not by what the bill is worth; any part over
            // that must go on the khata.
            if (-amount > bill.Paid + 0.001m)
                return $"Only Rs. {bill.Paid.ToStringAsFixed(0)} was paid on this bill, so no more cash can be handed back. Put the rest on the khata.";
            return null;
        }

        // Any mode other than Cash is treated as a khata note and needs a customer.
        return bill.CustomerId is null ? NeedsCustomer : null;
    }

    /// <summary>Throws when <c>Refusal</c> refuses.</summary>
    public static void Check(BillAdjustmentDraft draft, BillFigures bill)
    {
        if (Refusal(draft, bill) is { } refusal) throw new DomainException("adjustment_refused", refusal);
    }

    /// <summary>Khata when the bill has a customer, Cash otherwise.</summary>
    public static string DefaultMode(BillFigures bill) => bill?.CustomerId is null ? "Cash" : "Khata";

    /// <summary>why <paramref name="note"/> cannot be cancelled, or null: a reverse stays, a cancelled note cannot be cancelled twice, a CASH note is NEVER cancellable,
    /// and the reason must be written down (it is printed on the cancelling note).</summary>
    public static string? CancelRefusal(BillAdjustment note, string? reason)
    {
        ArgumentNullException.ThrowIfNull(note);
        // The order fixes which message is shown: a reverse is refused first, then an already
        // cancelled note, then a cash note, and only then a missing reason.
        return note.IsReverse ? CancelReverse
            : note.IsCancelled ? $"{note.Number} was already cancelled."
            // a cash note never takes cash IN: cancelling one would take back the cash just handed over.
            : note.Mode == "Cash" ? CancelCash
            : string.IsNullOrWhiteSpace(reason) ? CancelReasonRequired
            : null;
    }

    /// <summary>
    /// The adjustment that undoes <paramref name="note"/>: the same lines with old and new rates swapped, the negated
    /// extra, and the same mode. Given to
    /// <c>Insert</c> this is an ordinary adjustment: the repository need not know it is a cancellation,
    /// which is what makes the trail readable (a reverse is a note you can look at, not a hole).
    /// </summary>
    public static BillAdjustmentDraft Reverse(BillAdjustment note, string reason)
    {
        ArgumentNullException.ThrowIfNull(note);
        ArgumentNullException.ThrowIfNull(reason);
        // Swapping the rates turns each line's rise into the same fall, and the extra is negated,
        // so the reverse's amount is the negation of the original's.
        var lines = note.Lines.Select(l => l with { OldRate = l.NewRate, NewRate = l.OldRate }).ToList();
        return new BillAdjustmentDraft(note.BillId, lines, -note.ExtraAmount, note.Mode, ReverseReason(note.Number, reason))
        { Book = note.Book };
    }

    /// <summary>
    /// The change on the BILL itself that <paramref name="noteAmount"/> produced, estimated without the database,
    /// for a note that did not record it: a rise goes on in full, a fall takes off no more than the balance left above what is owed.
    /// </summary>
    /// <param name="balance">the bill's balance BEFORE the note was made</param>
    public static decimal EstimatedBillChange(decimal noteAmount, BillFigures bill, decimal balance)
    {
        ArgumentNullException.ThrowIfNull(bill);
        if (noteAmount >= 0) return noteAmount;
        // noteAmount is negative, so subtracting it adds the fall back to get the worth before the
        // note. Example: worth 700 after a fall of 300 with 600 paid gives goodsWorth 1000 - 600 =
        // 400.
        decimal goodsWorth = Math.Max(0, bill.Worth - noteAmount /* worth before the note */ - bill.Paid);
        // Only the balance above what is still owed can be taken off. Example: goodsWorth 400 and
        // balance 100 caps the change at -300.
        return -Math.Min(-noteAmount, Math.Max(0, goodsWorth - balance));
    }

    /// <summary>the <c>reason</c> of a cancelling note: the reversed note's number first, so a reverse names what it undid.</summary>
    public static string ReverseReason(string number, string reason) => $"Cancels {number}: {reason.Trim()}";
}

/// <summary>
/// What a bill's Bill Adjustment panel lists: the bill, what it is worth now, and every note already
/// made against it. The bill may be soft-deleted: the khata needs it to show which invoice a note belongs to.
/// </summary>
/// <param name="Bill">the bill, whatever its status</param>
/// <param name="Figures">what it is worth now: what stays on the khata moves again</param>
/// <param name="Earlier">
/// every note already made on this bill (in the book the caller passed).
/// </param>
public sealed record AdjustableBill(Sale Bill, BillFigures Figures, IReadOnlyList<BillAdjustment> Earlier);
