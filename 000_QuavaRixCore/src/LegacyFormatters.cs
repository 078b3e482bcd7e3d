using System.Globalization;

namespace QuavaRix.Core;

/// <summary>The legacy app's display formats for money and quantities.</summary>
public static class LegacyFormatters
{
    /// <summary>
    /// Legacy <c>fromCurrency(n)</c>: grouped, two decimals (<c>1,250.00</c>). A decimal is
    /// converted to double first, as the legacy app held it, so both forms print the same.
    /// </summary>
    public static string Number(double value) => value.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <inheritdoc cref="Number(double)"/>
    public static string Number(decimal value) => Number((double)value);

    /// <summary>Legacy <c>asCurrency(n, symbol)</c>: <c>'$symbol ${fromCurrency(n)}'</c>, e.g. <c>Rs. 1,250.00</c>.</summary>
    public static string Currency(decimal value, string symbol = "Rs.") => symbol + " " + Number(value);

    /// <summary>
    /// A quantity as typed: whole numbers without a point, others to at most three places, no
    /// grouping, so the text reads back as the same number (<c>4</c>, <c>12.5</c>, <c>0.125</c>).
    /// </summary>
    public static string Qty(this decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
