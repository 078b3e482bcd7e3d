using System.Globalization;

namespace QuavaRix.Desktop.Support;

/// <summary>What the screens' text boxes hold, read back: an amount typed as text, and optional text
/// that is empty when left blank.</summary>
public static class Num
{
    /// <summary>The amount typed ("1,250", "12.5", "Rs. 300"), or null when the box holds no number.</summary>
    public static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var cleaned = text.Replace(Fmt.CurrencySymbol, string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(",", string.Empty).Trim();
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>The text trimmed, or null when nothing but spaces was typed.</summary>
    public static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>An amount put back into a text box to be edited: "1250", "12.5".</summary>
    public static string Text(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
