using System.Globalization;
using System.Text.RegularExpressions;

namespace QuavaRix.Core;

/// <summary>
/// Dates as the legacy (Dart) app wrote and read them: <c>DateTime.toIso8601String()</c> text,
/// <c>yyyy-MM-dd</c> day keys, and <c>DateTime.tryParse</c>.
/// </summary>
public static partial class LegacyDates
{
    /// <summary>Pakistan Standard Time (UTC+05:00, no daylight saving): the shop's calendar.</summary>
    public static readonly TimeSpan PakistanOffset = TimeSpan.FromHours(5);

    /// <summary>The calendar day in Pakistan at <paramref name="at"/>, whatever this PC's zone.</summary>
    public static DateOnly PakistanDate(DateTimeOffset at) => DateOnly.FromDateTime(at.ToOffset(PakistanOffset).DateTime);

    /// <summary>
    /// Dart's <c>toIso8601String()</c>: <c>2024-03-05T14:07:09.120</c>, the microseconds added
    /// only when there are some (<c>...09.120450</c>), and a <c>Z</c> on a UTC value.
    /// </summary>
    public static string ToIso(this DateTime value)
    {
        var micro = (int)(value.Ticks / 10 % 1000);
        return value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff", CultureInfo.InvariantCulture)
               + (micro == 0 ? string.Empty : micro.ToString("000", CultureInfo.InvariantCulture))
               + (value.Kind == DateTimeKind.Utc ? "Z" : string.Empty);
    }

    /// <summary>The day key the legacy app stored and compared: <c>yyyy-MM-dd</c>.</summary>
    public static string ToDateOnly(this DateTime value) => value.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture);

    /// <inheritdoc cref="ToDateOnly(DateTime)"/>
    public static string ToDateOnly(this DateOnly value) => value.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Dart's <c>DateTime.tryParse</c>: <c>yyyy-MM-dd</c> or <c>yyyyMMdd</c>, optionally a time
    /// (separated by <c>T</c> or a space) with fraction and a zone. Fields past their range roll
    /// over (month 13 is January of the next year); a zone gives a UTC value, none a local one.
    /// Anything else, null or blank, is null.
    /// </summary>
    public static DateTime? TryParse(string? text)
    {
        if (text is null || Iso().Match(text) is not { Success: true } m) return null;
        int Field(int group) => m.Groups[group].Success ? int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture) : 0;

        long year = long.Parse(m.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        long months = year * 12 + Field(2) - 1;
        // The fraction counts to the microsecond; further digits are dropped.
        var fraction = m.Groups[7].Success ? m.Groups[7].Value.PadRight(6, '0')[..6] : "0";
        long minutes = Field(5);
        var utc = m.Groups[8].Success;
        if (m.Groups[9].Success)
            minutes -= (m.Groups[9].Value == "-" ? -1 : 1) * (60L * Field(10) + Field(11));

        var startYear = Math.Floor(months / 12.0);
        if (startYear < 1 || startYear > 9999) return null;
        try
        {
            var start = new DateTime((int)startYear, (int)(months - (long)startYear * 12) + 1, 1, 0, 0, 0,
                utc ? DateTimeKind.Utc : DateTimeKind.Local);
            return start.AddDays(Field(3) - 1).AddHours(Field(4)).AddMinutes(minutes).AddSeconds(Field(6))
                .AddTicks(long.Parse(fraction, CultureInfo.InvariantCulture) * TimeSpan.TicksPerMicrosecond);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // Dart's own grammar for DateTime.parse (the same as Interop's DartDate).
    [GeneratedRegex(@"^([+\-]?[0-9]{4,6})-?([0-9][0-9])-?([0-9][0-9])(?:[ T]([0-9][0-9])(?::?([0-9][0-9])(?::?([0-9][0-9])(?:[.,]([0-9]+))?)?)?( ?[zZ]| ?([\-+])([0-9][0-9])(?::?([0-9][0-9]))?)?)?$", RegexOptions.CultureInvariant)]
    private static partial Regex Iso();
}
