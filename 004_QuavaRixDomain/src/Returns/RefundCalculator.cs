namespace QuavaRix.Domain.Returns;

using QuavaRix.Core;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Sales;

/// <summary>
/// The per-bill post-bill adjustments. For a return the per-unit refund is the sale price minus the
/// item discount, scaled by the bill's discount and tax factor.
/// </summary>
public static class RefundCalculator
{
    /// <summary>bill-level factor: (subtotal - discount + tax) / subtotal. Returns 1 when there is no “item total” to apportion against (legacy would divide by zero).</summary>
    public static decimal InvoiceFactor(Sale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);

        // Without the subtotal guard a zero subtotal would divide by zero; the outer Max keeps a
        // bill whose discount exceeds subtotal plus tax from giving a negative factor. Example:
        // subtotal 1000, discount 100, tax 50 gives 950/1000 = 0.95.
        return sale.Subtotal <= 0m ? 1m : Math.Max(0m, (sale.Subtotal - sale.Discount + sale.Tax) / sale.Subtotal);
    }

    /// <summary>Net refund per unit, floored at zero.</summary>
    public static decimal UnitRefund(Sale sale, SaleItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Example: sale price 500, item discount 20, factor 0.95 gives (500 - 20) * 0.95 = 456 per
        // unit; the floor keeps an item discount above the price from producing a negative refund.
        return Math.Max(0m, (item.SalePrice - item.Discount) * InvoiceFactor(sale));
    }

    /// <summary>Show the adjustment when it differs from the list price by more than 0.0005.</summary>
    public static bool IsAdjusted(Sale sale, SaleItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // The tolerance stops decimal rounding noise from tagging an untouched line as adjusted.
        return Math.Abs(UnitRefund(sale, item) - item.SalePrice) > 0.0005m;
    }

    /// <summary>The tag shown when a bill carried discounts or tax.</summary>
    public static string? AdjustmentNote(Sale sale, SaleItem item)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(item);

        var parts = new List<string>();
        if (item.Discount > 0m)
        {
            parts.Add("item disc. " + LegacyFormatters.Currency(item.Discount));
        }

        double subtotal = Dec.ToReal(sale.Subtotal);
        // The subtotal check guards the percentage division; with a zero subtotal the bill
        // discount and tax are left out of the note.
        if (sale.Discount > 0m && sale.Subtotal > 0m)
        {
            double pct = Dec.ToReal(sale.Discount) / subtotal * 100.0;
            // Percentages under 10 keep one decimal (7.5%), larger ones are rounded to whole
            // numbers (12%).
            parts.Add("bill disc. " + DartText.ToStringAsFixed(pct, pct < 10 ? 1 : 0) + "%");
        }

        if (sale.Tax > 0m && sale.Subtotal > 0m)
        {
            double pct = Dec.ToReal(sale.Tax) / subtotal * 100.0;
            parts.Add("tax " + DartText.ToStringAsFixed(pct, pct < 10 ? 1 : 0) + "%");
        }

        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>Cash can never exceed what was actually paid IN CASH — the remainder of a bill is khata, by definition.</summary>
    public static decimal CashRefundable(Sale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);

        // A bill paid from an advance has no cash to give back, so it yields zero whatever its
        // paid amount says.
        return PaymentMethods.IsFromAdvance(sale.PaymentMode) ? 0m : sale.PaidAmount;
    }

    /// <summary>Pre-select the safest mode: balance by default, cash when the bill is settled and cash was paid; walk-in forces cash.</summary>
    public static string DefaultRefundMode(Sale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);

        string mode = RefundModes.Balance;
        if (sale.Balance <= 0m && sale.PaidAmount > 0m)
        {
            mode = RefundModes.Cash;
        }

        // This check runs last so a walk-in bill always gets cash, overriding the balance default,
        // since it has no account to credit.
        if (sale.CustomerId is null)
        {
            mode = RefundModes.Cash;
        }

        return mode;
    }

    /// <summary>What a line can still be returned, in stock units, never below zero.</summary>
    public static decimal Remaining(SaleItem item, decimal alreadyReturned)
    {
        ArgumentNullException.ThrowIfNull(item);
        return Math.Max(0m, item.Quantity - alreadyReturned);
    }

    /// <summary>
    /// The same figure in display units: kg on a parchoon line, stock units everywhere else —
    /// what the column header says.
    /// </summary>
    public static decimal RemainingDisplay(SaleItem item, decimal alreadyReturned)
    {
        ArgumentNullException.ThrowIfNull(item);

        var remaining = Remaining(item, alreadyReturned);
        // The null-forgiving access assumes every loose line carries a kg-per-bag figure; a loose
        // line without one throws here.
        return item.IsLoose ? remaining * item.LooseKgPerBag!.Value : remaining;
    }

    /// <summary>Typed display quantity to stock units: kg to bags on a parchoon line, unchanged otherwise.</summary>
    public static decimal ToStockQty(SaleItem item, decimal typed)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Example: at 50 kg per bag, a typed 25 becomes the bag figure that ParchoonMath.KgToBags
        // returns for 25 kg.
        return item.IsLoose ? ParchoonMath.KgToBags(typed, item.LooseKgPerBag!.Value) : typed;
    }

    /// <summary>The column header's unit word beside the remaining quantity.</summary>
    public static string UnitWord(SaleItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.IsLoose ? "Kg" : item.UnitType ?? string.Empty;
    }
}
