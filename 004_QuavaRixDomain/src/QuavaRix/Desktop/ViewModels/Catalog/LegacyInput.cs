using System.Globalization;
using System.Text.Json;
using QuavaRix.Core;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>
/// Form reads and validation for catalog dialogs. Legacy field blanks may be
/// "" or "null"; <see cref="TryParse"/> recovers the legacy read cast (NULL on
/// unparseable numerics).
/// </summary>
public static class LegacyInput
{
    /// <summary>Legacy <c>(num?)text</c>: NULL on unparseable, or blank.</summary>
    public static decimal? TryParse(string? text)
    {
        // Trimming first lets padded input parse and makes whitespace-only input count as blank,
        // so it returns null.
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t))
            return null;

        // Invariant culture with no thousands separators means "1,5" and "1,000" both give null,
        // while "-2", "3.5" and "1e3" (1000) parse.
        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>Required trimmed text; message not-null when empty.</summary>
    public static string? Required(string? value, string field) =>
        string.IsNullOrWhiteSpace(value) ? $"{field} is required" : null;

    /// <summary>Non-negative number; message not-null when absent, unparseable, or &lt; 0.</summary>
    public static string? PositiveNumber(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
            return $"{field} is required";

        // Blank was already rejected above, so null here can only mean the text is not a number.
        var parsed = TryParse(value);
        if (parsed is null)
            return $"{field} must be a number";
        // Zero passes, so "positive" in the message really means non-negative.
        if (parsed < 0)
            return $"{field} must be positive";

        return null;
    }

    /// <summary>Blank -> null, else trimmed.</summary>
    public static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
