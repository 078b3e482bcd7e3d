namespace QuavaRix.Domain.Adjustments;

/// <summary>What the adjustments page validated and computed, before anything is written.</summary>
/// <param name="BillId">The bill being adjusted.</param>
/// <param name="Lines">The amendments, whose differences make up the amount.</param>
/// <param name="ExtraAmount">The handling charge.</param>
/// <param name="Mode">The adjustment's mode.</param>
/// <param name="Reason">Free text.</param>
public sealed record BillAdjustmentDraft(
    long BillId,
    IReadOnlyList<AdjustmentLine> Lines,
    decimal ExtraAmount,
    string Mode,
    string Reason)
{
    /// <summary>Sum of the lines' differences plus the handling charge: the change to the bill.</summary>
    /// <returns>Signed.</returns>
    public decimal Amount => Lines.Sum(static l => l.Difference) + ExtraAmount;

    /// <summary>Which balance the money is carried to, chosen before saving.</summary>
    /// <returns>A value from <see cref="AdjustmentBooks"/>.</returns>
    public string Book { get; init; } = AdjustmentBooks.Retail;
}
