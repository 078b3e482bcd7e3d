using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Adjustments;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>One row of the bill-adjustments list.</summary>
public sealed record AdjustmentListRow(BillAdjustment Adjustment)
{
    public string Number => Adjustment.Number;
    /// <summary>
    /// Falls back to the raw stored text when the date could not be read as a value, so the column
    /// is never blank.
    /// </summary>
    public string DateText => Adjustment.DateValue is { } date ? Fmt.Date(date) : Adjustment.Date;
    /// <summary>The amount with its sign.</summary>
    public string AmountText => AdjustLineRow.Signed(Adjustment.Amount);
    /// <summary>The bill it is on, the way it came out, and the reason on file.</summary>
    public string Details => $"{Adjustment.Title} · {(Adjustment.Mode == "Cash" ? "cash back" : "khata")} · {Adjustment.Reason}";
    public bool IsReduction => Adjustment.IsReduction;
    public bool IsCancelled => Adjustment.IsCancelled;

    /// <summary>"Cancelled by SA-…" / "Cancels SA-…" / null.</summary>
    public string? Status { get; init; }

    /// <summary>Whether the cancel button is offered.</summary>
    public bool ShowsCancel { get; init; }

    /// <summary>Why a note that handed cash back cannot be cancelled here.</summary>
    public string? CancelHint { get; init; }

    /// <summary>
    /// The status is built from the full list because a cancelled note and its reversal name each
    /// other by uuid.
    /// </summary>
    internal static AdjustmentListRow Of(
        BillAdjustment note,
        IReadOnlyList<BillAdjustment> all,
        bool mayCancel)
    {
        // A note whose partner is not in the list shows as "another note" rather than failing the
        // whole row.
        string Number(string? uuid) =>
            all.FirstOrDefault(b => b.Uuid == uuid)?.Number ?? "another note";

        // The cancel button and the hint both hang on the same refusal, so a note with any refusal
        // never offers cancel.
        var refusal = BillAdjustmentRules.CancelRefusal(note, "-");
        return new AdjustmentListRow(note)
        {
            Status = note.IsCancelled ? "Cancelled by " + Number(note.CancelledByUuid)
                : note.IsReverse ? "Cancels " + Number(note.ReversesUuid)
                : null,
            ShowsCancel = mayCancel && refusal is null,
            CancelHint = refusal == "This note handed cash back to the customer. Cancelling it would take that cash in again, and a note never takes cash in. Make a debit note on the khata instead."
                ? "Cash was handed back: this note cannot be cancelled."
                : null
        };
    }
}
