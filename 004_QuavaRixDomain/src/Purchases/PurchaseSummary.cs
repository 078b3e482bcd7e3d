namespace QuavaRix.Domain.Purchases;

/// <summary>
/// The footer at one instant — the five receipt totals, the paid and
/// balance figures, the adjustments flag, the picked row count, the
/// advance figures and the derived notes the screen prints.
///
/// The Subtotal is Qty x Rate per row; the Discount and the taxes are
/// Qty x the row's per-unit figures.
/// </summary>
public sealed record PurchaseSummary(
    decimal Subtotal,
    decimal Discount,
    decimal SaleTax,
    decimal IncomeTax,
    decimal Total,
    decimal Paid,
    decimal Balance,
    bool AnyAdjustments,
    int PickedRowCount,
    decimal AdvanceHeld,
    decimal AdvanceUsedHere,
    decimal AdvanceLeftAfter,
    decimal AdvanceShortfall)
{
    /// <summary>Sale Tax + Income Tax — the "Tax" receipt row.</summary>
    public decimal Tax => SaleTax + IncomeTax;

    /// <summary>True only when the purchase runs a balance.</summary>
    public bool ShowsBalanceDue => Balance > 0m;

    /// <summary>The "Fully Paid" note — Paid covers the whole, non-zero
    /// total and nothing is due.</summary>
    public bool ShowsFullyPaid => !ShowsBalanceDue && Paid >= Total && Total > 0m;

    /// <summary>The "Overpaid" note — Paid exceeds a non-zero
    /// total.</summary>
    public bool ShowsOverpaid => Paid > Total && Total > 0m;

    /// <summary>How much Paid is above the total; negative when it is
    /// below.</summary>
    public decimal Overpaid => Paid - Total;

    /// <summary>Whether the advance-held panel shows — the supplier
    /// holds an advance.</summary>
    public bool ShowsAdvancePanel => AdvanceHeld > 0.01m;

    /// <summary>The "Shortfall" note — part of the balance is not
    /// covered by the advance.</summary>
    public bool ShowsShortfall => AdvanceShortfall > 0.01m;

    /// <summary>Whether anything is being paid.</summary>
    public bool WarnsPayingToo => Paid > 0.01m;

    /// <summary>The label the Balance value is drawn under, keyed on
    /// the type.</summary>
    public static string BalanceLabel(PurchaseType type) =>
        type == PurchaseType.AdvanceBooking ? "Remaining Balance:" : "Balance Due:";
}
