using System.Globalization;

namespace QuavaRix.Core;

/// <summary>
/// Money and quantities as decimals, against a legacy database that stores them as REAL
/// (doubles). Values cross between the two only here.
/// </summary>
public static class Dec
{
    /// <summary>The value as the REAL a legacy column holds.</summary>
    public static double ToReal(this decimal value) => (double)value;

    /// <summary>
    /// A REAL as a decimal, rounded to the double's 15 significant digits so binary noise
    /// (0.1 + 0.2) drops away. NaN, infinities and magnitudes a decimal cannot hold throw
    /// <see cref="ArgumentOutOfRangeException"/>.
    /// </summary>
    public static decimal FromReal(double value)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(nameof(value), value, "The number is outside the range of a decimal.");
        try
        {
            return (decimal)value;
        }
        catch (OverflowException e)
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, e.Message);
        }
    }

    /// <summary>
    /// A database value as a decimal: null (or DBNull, or blank text) is null, integers and
    /// REALs convert, numeric text parses invariantly; anything else is a <see cref="FormatException"/>.
    /// </summary>
    public static decimal? FromDb(this object? value) => value switch
    {
        null or DBNull => null,
        decimal d => d,
        long l => l,
        int i => i,
        short s => s,
        byte b => b,
        double r => FromReal(r),
        float f => FromReal(f),
        string text when string.IsNullOrWhiteSpace(text) => null,
        string text => decimal.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var real)
                ? FromReal(real)
                : throw new FormatException($"'{text}' is not a number."),
        _ => throw new FormatException($"A {value.GetType().Name} is not a number."),
    };

    /// <summary><see cref="FromDb"/>, with an empty value read as 0.</summary>
    public static decimal FromDbOrZero(this object? value) => FromDb(value) ?? 0m;

    /// <summary>Rounded half away from zero, to two places unless told.</summary>
    public static decimal Round(decimal value, int digits = 2) =>
        Math.Round(value, digits, MidpointRounding.AwayFromZero);

    /// <summary>The value as invariant text (a '.' point, no grouping), its scale kept.</summary>
    public static string ToInvariant(this decimal value) => value.ToString(CultureInfo.InvariantCulture);
}
