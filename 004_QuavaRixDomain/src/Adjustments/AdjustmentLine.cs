using System;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Adjustments;

/// <summary>
/// For example 3 units moving from 10.005 to 10.10 gives 3 × 0.095 = 0.285, which rounds away from
/// zero to 0.29; a lower new rate gives a negative difference.
/// </summary>
public sealed record AdjustmentLine(
    long SaleItemId,
    string ProductName,
    decimal Quantity,
    string UnitType,
    decimal OldRate,
    decimal NewRate)
{
    /// <summary>How much this line changes the invoice. Rounded to money, so a
    /// preview and the saved adjustment cannot disagree about it.</summary>
    public decimal Difference => Math.Round(Quantity * (NewRate - OldRate), 2, MidpointRounding.AwayFromZero);
}
