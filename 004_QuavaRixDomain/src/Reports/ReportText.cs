using QuavaRix.Core;

namespace QuavaRix.Domain.Reports;

/// <summary>The legacy panel's number/date formatting, shared by every
/// report view — masking, the <c>Rs. 1.2M/K</c> shortener, the statement
/// date/time strings, and the lenient date parsers.</summary>
public static class ReportText
{
    public const string Dash = "—";
    /// <summary>
    /// A masked figure keeps the currency symbol, so a masked card reads as the symbol followed by
    /// this mask.
    /// </summary>
    public const string MaskedFigure = "★★★★★★";
    public const string DefaultSymbol = "Rs.";

    /// <summary>The canonical card value — legacy <c>'$sym ${fromCurrency(n)}'</c>.</summary>
    public static string Currency(double amount, string symbol = DefaultSymbol) =>
        symbol + " " + LegacyFormatters.Number(amount);

    /// <summary>
    /// The decimal overloads convert to double before formatting, so both forms of an amount print
    /// the same.
    /// </summary>
    public static string Currency(decimal amount, string symbol = DefaultSymbol) =>
        Currency(amount.ToReal(), symbol);

    /// <summary>The dashboard every-card masking — legacy
    /// <c>_maskedOr(asCurrency(n, symbol: 'Rs.'))</c>.</summary>
    public static string CurrencyOr(double amount, bool masked, string symbol = DefaultSymbol) =>
        masked ? symbol + " " + MaskedFigure : Currency(amount, symbol);

    public static string CurrencyOr(decimal amount, bool masked, string symbol = DefaultSymbol) =>
        CurrencyOr(amount.ToReal(), masked, symbol);

    /// <summary>The daily-sales bar caption — millions as <c>M</c>, thousands
    /// as <c>K</c> (one decimal), else a whole number, via Dart <c>toStringAsFixed</c>.</summary>
    public static string ShortAmount(double amount)
    {
        // Thresholds are checked largest first; 2,500,000 gives 2.5M, 2,500 gives 2.5K and 999
        // gives 999.
        if (amount >= 1000000)
        {
            return DartText.ToStringAsFixed(amount / 1000000, 1) + "M";
        }
        // Values from 999,950 up to one million still take this branch and round to 1000.0K.
        if (amount >= 1000)
        {
            return DartText.ToStringAsFixed(amount / 1000, 1) + "K";
        }

        // Amounts below 1000, negatives included, print as a whole number with no suffix.
        return DartText.ToStringAsFixed(amount, 0);
    }

    public static string Fixed(double value, int digits) =>
        DartText.ToStringAsFixed(value, digits);

    /// <summary><c>dd/MM/yyyy</c> — recovery statement cards.</summary>
    public static string Date(DateTime value) => value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary><c>hh:mm a</c> — recovery statement Time column (zero-padded).</summary>
    public static string Time(DateTime value) => value.ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary><c>dd/MM/yyyy hh:mm a</c>.</summary>
    public static string DateTime12(DateTime value) =>
        value.ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Legacy <c>DateTime.tryParse(d)</c> over the time text.</summary>
    public static DateTime? Parse(string? text) => LegacyDates.TryParse(text);

    /// <summary>Lenient parse, falling back to "now" (legacy <c>?? DateTime.now()</c>).</summary>
    public static DateTime ParseOrNow(string? text, DateTime now) => LegacyDates.TryParse(text) ?? now;

    /// <summary><c>String.toLowerCase()</c>, culture-invariant.</summary>
    internal static string Lower(string text) => text.ToLowerInvariant();
}
