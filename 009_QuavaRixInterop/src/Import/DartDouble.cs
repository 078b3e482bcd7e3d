using System.Globalization;
using System.Text.RegularExpressions;

namespace QuavaRix.Interop.Import;

/// <summary>
/// Parses a number the way Dart's double.tryParse does: “NaN”, “Infinity”, “+Infinity”
/// and “-Infinity”, or a plain decimal with an optional exponent.
/// </summary>
internal static partial class DartDouble
{
    /// <summary>
    /// The number the text spells, or null when it spells none.
    /// </summary>
    public static double? TryParse(string text)
    {
        if (text.Length == 0) return null;
        switch (text)
        {
            case "NaN": return double.NaN;
            // Only these exact spellings are accepted; "inf" or "nan" fail the grammar below.
            case "Infinity" or "+Infinity": return double.PositiveInfinity;
            case "-Infinity": return double.NegativeInfinity;
        }
        if (!DartNumber().IsMatch(text)) return null;
        // Invariant culture keeps "." as the decimal point whatever the machine's locale.
        return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>double.parse's grammar: optional sign, then either digits with an optional
    /// fraction (maybe empty — “1.”) or a bare fraction (“.5”), then an optional
    /// exponent. A lone “.” and a bare exponent are rejected.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[+\-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+\-]?[0-9]+)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex DartNumber();
}

/// <summary>
/// Parses a date the way Dart's DateTime.parse does: an offset is folded into the minutes,
/// a month past twelve rolls into the year, and every failure returns null.
/// </summary>
internal static partial class DartDate
{
    public static DateTime? TryParse(string text)
    {
        // Absent optional groups count as zero, so a date with no time is midnight.
        static int Part(Group v) => v.Success ? int.Parse(v.Value, CultureInfo.InvariantCulture) : 0;
        var parts = Format().Match(text);
        if (!parts.Success) return null;

        // Year is a long because the grammar allows up to six digits and a sign.
        var year = long.Parse(parts.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        var month = (long)Part(parts.Groups[2]);
        var day = (long)Part(parts.Groups[3]);
        var hour = (long)Part(parts.Groups[4]);
        var minute = (long)Part(parts.Groups[5]);
        var second = (long)Part(parts.Groups[6]);
        var microseconds = long.Parse(
            parts.Groups[7].Success ? parts.Groups[7].Value.PadRight(6, '0')[..6] : "000000",
            CultureInfo.InvariantCulture);

        // Group 9 is absent for "Z", which leaves the time as written; it is then treated as UTC
        // clock time.
        if (parts.Groups[8].Success && parts.Groups[9].Success)
        {
            var sign = parts.Groups[9].Value == "-" ? -1 : 1;
            // Subtracting the offset gives UTC: "+05:30" takes 330 minutes away.
            minute -= sign * (60 * Part(parts.Groups[10]) + Part(parts.Groups[11]));
        }

        // Month 13 of 2024 becomes month 1 of 2025; month 00 becomes December of the year before.
        year += FloorDiv(month - 1, 12);
        month = Mod(month - 1, 12) + 1;
        if (year < 1 || year > 9999) return null;

        try
        {
            // Days, hours and minutes are added rather than set, so day 32 or hour 24 rolls
            // forward instead of failing.
            return new DateTime((int)year, (int)month, 1).AddDays(day - 1)
                .AddHours(hour).AddMinutes(minute).AddSeconds(second)
                .AddTicks((long)microseconds * TimeSpan.TicksPerMicrosecond);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Floors toward negative infinity, so month 0 gives -1, not 0 as integer division would.
    /// </summary>
    private static long FloorDiv(long a, long b) => (long)Math.Floor(a / (double)b);

    /// <summary>
    /// Always non-negative, so month 0 maps to 11 before the +1 gives December.
    /// </summary>
    private static long Mod(long a, long b) => (a % b + b) % b;

    /// <summary>
    /// yyyy-MM-dd or yyyyMMdd, then optionally a time with seconds, a fraction of a second
    /// and a zone: “Z” or an offset of hours and minutes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^([+\-]?[0-9]{4,6})-?([0-9][0-9])-?([0-9][0-9])(?:[ T]([0-9][0-9])(?::?([0-9][0-9])(?::?([0-9][0-9])(?:[.,]([0-9]+))?)?)?( ?[zZ]| ?([\-+])([0-9][0-9])(?::?([0-9][0-9]))?)?)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex Format();
}
