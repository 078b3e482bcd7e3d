using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// The purchase receipt's sums and the advance figures, as one pure
/// fold over the lines' costs. Subtotal = Qty x Rate, adjustments =
/// Qty x the LineCost's per-unit figures, Total = the sum of the
/// effective line totals.
/// </summary>
public static class PurchaseCalculator
{
    /// <summary>Resolves the payment side and the receipt sums in one
    /// pass.</summary>
    /// <param name="lines">The picked rows.</param>
    /// <param name="typedPaid">The committed Paid figure.</param>
    /// <param name="supplierBalance">The supplier's signed opening
    /// balance; null reads as 0. Negative means the supplier holds an
    /// advance of that size, which covers the unpaid part of the
    /// total up to its amount.</param>
    public static PurchaseSummary Summarise(
        IReadOnlyList<PurchaseFormLine> lines,
        decimal typedPaid,
        decimal? supplierBalance = null)
    {
        // An empty list is allowed and gives all-zero sums.
        ArgumentNullException.ThrowIfNull(lines);

        var costs = lines.Select(l => l.Cost).ToList();
        var subtotal = costs.Sum(c => c.Quantity * c.Price);
        var discount = costs.Sum(c => c.Quantity * c.DiscountPerUnit);
        var saleTax = costs.Sum(c => c.Quantity * c.SaleTaxPerUnit);
        var incomeTax = costs.Sum(c => c.Quantity * c.IncomeTaxPerUnit);
        // Total sums each line's own effective total rather than recombining the four sums above,
        // so it follows whatever rule the line applies.
        var total = costs.Sum(c => c.EffectiveLineTotal);

        // Balance floors at zero, so overpaying never shows a negative balance; the excess is read
        // from Overpaid instead. E.g. Total 500, Paid 650 gives Balance 0 and Overpaid 150.
        var balance = Math.Max(0m, total - typedPaid);

        // A null signed balance reads 0; negative = the supplier
        // advance.
        var signedOpening = supplierBalance ?? 0m;
        // A positive or zero balance means no advance, so only a negative balance yields one.
        var advance = signedOpening < 0m ? -signedOpening : 0m;
        var heldBefore = advance;

        // Min(Max(0, Total - Paid), Advance) — the part of the unpaid
        // total the advance covers.
        var shortfall = Math.Max(0m, total - typedPaid);
        // The advance covers at most the unpaid part. E.g. Total 1000, Paid 300, advance 500:
        // unpaid 700, absorbed 500, left 0, shortfall 200.
        var absorbed = shortfall < advance ? shortfall : advance;

        return new PurchaseSummary(
            Subtotal: subtotal,
            Discount: discount,
            SaleTax: saleTax,
            IncomeTax: incomeTax,
            Total: total,
            Paid: typedPaid,
            Balance: balance,
            AnyAdjustments: costs.Any(c => c.HasAdjustments),
            PickedRowCount: lines.Count(l => l.ProductId is not null),
            AdvanceHeld: heldBefore,
            AdvanceUsedHere: absorbed,
            AdvanceLeftAfter: advance - absorbed,
            AdvanceShortfall: Math.Max(0m, shortfall - advance));
    }
}
