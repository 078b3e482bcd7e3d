using System.Globalization;

namespace QuavaRix.Domain.Settings;

/// <summary>
/// The rules the Settings screen obeys before it writes anything.
/// </summary>
public static class SettingsForm
{
    /// <summary>
    /// The screen's numeric fields, with the bounds each is refused outside.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, double Min, double Max, string Label)> NumericBounds =
    [
        (SettingKeys.TaxPercent, 0, 100, "Tax %"),
        (SettingKeys.LowStockThreshold, 1, 100_000, "Low Stock Threshold"),
        (SettingKeys.ExpiryAlertDays, 1, 3650, "Expiry Alert Days"),
        (SettingKeys.InvoiceNextSeq, 1, 9_999_999, "Next Invoice Number"),
    ];

    /// <summary>
    /// The first numeric field that holds an impossible value, and why — or
    /// <c>null</c> when every one of them is acceptable.
    /// </summary>
    public static string? BoundsError(IEnumerable<KeyValuePair<string, string>> values)
    {
        // First value wins when a key appears twice.
        var lookup = values
            .GroupBy(v => v.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);

        // Fields are checked in list order, and only the first failure is returned. Tax is
        // reported before a bad invoice number.
        foreach (var (key, min, max, label) in NumericBounds)
        {
            // A field missing from the values is not checked.
            if (!lookup.TryGetValue(key, out var text))
                continue;
            // An empty value is not checked here.
            if (string.IsNullOrEmpty(text)) continue;

            // The invariant culture makes "12.5" parse on any machine, while "12,5" fails and is
            // refused.
            if (!double.TryParse(
                    text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                || n < min || n > max)
            {
                // For example, "Tax %: 0 and 100.". F0 prints the bounds with no decimals.
                return $"{label}: " +
                       $"{min.ToString("F0", CultureInfo.InvariantCulture)} and " +
                       $"{max.ToString("F0", CultureInfo.InvariantCulture)}.";
            }
        }

        return null;
    }

    /// <summary>
    /// What to hand the audited save.
    ///
    /// An invoice_next_seq that still equals the live or the loaded value is
    /// left out, so the save does not write a number nobody changed.
    /// </summary>
    public static Dictionary<string, string> ToSave(
        IEnumerable<(string Key, string Value)> updates,
        string? liveSeq, string? seqAtLoad)
    {
        // Here a repeated key keeps its last value, whereas BoundsError keeps its first.
        var saved = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in updates)
        {
            // Say the form loaded 120 and another counter has since moved the live value to 125.
            // The unchanged 120 is skipped, so the sequence is not set back.
            if (key == SettingKeys.InvoiceNextSeq &&
                (value == liveSeq || value == seqAtLoad)) continue;
            saved[key] = value;
        }
        return saved;
    }
}
