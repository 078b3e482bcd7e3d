using System.Globalization;

namespace QuavaRix.Data.Legacy;

/// <summary>
/// The value conventions of legacy's sqflite driver, replicated in one place.
/// A C# <c>try/catch (Exception)</c> in the upgrade swallows only errors; most
/// things that throw in Dart do not throw at all — they produce garbage or
/// success with changed meaning. These helpers reproduce the Dart side exactly,
/// including where it quietly gives a different answer than C# would.
/// </summary>
internal static class Dart
{
    /// <summary>
    /// Dart's <c>String.trim()</c>. .NET's <c>Trim()</c> strips Unicode
    /// category Zs (NBSP among them); Dart strips only the explicit set
    /// <c>\t-\r</c>, U+0020, U+0085, U+00A0, U+1680, U+2000-U+200A,
    /// U+2028, U+2029, U+202F, U+205F, U+3000, U+FEFF.
    /// </summary>
    public static string Trim(string value)
    {
        // Whitespace is scanned from both ends by index so only the listed characters go; a string
        // made wholly of them trims to empty.
        var start = 0;
        var end = value.Length;
        while (start < end && IsWhitespace(value[start])) start++;
        while (end > start && IsWhitespace(value[end - 1])) end--;
        return value[start..end];
    }

    /// <summary>
    /// The set is closed and explicit; U+180E and U+200B are not in it, so they survive a trim
    /// here.
    /// </summary>
    private static bool IsWhitespace(char c) => c switch
    {
        >= '\t' and <= '\r' => true,
        ' ' or '\u0085' or '\u00A0' or '\u1680' => true,
        >= '\u2000' and <= '\u200A' => true,
        '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF' => true,
        _ => false,
    };

    /// <summary>
    /// A column read as text; null passes through (legacy does the same,
    /// until it hits a NOT NULL). A non-text value is a cast error.
    /// </summary>
    public static string? AsString(IReadOnlyDictionary<string, object?> row, string key)
    {
        // Only string or null is accepted; a long or double in a text column throws instead of
        // being rendered as text.
        var value = Get(row, key);
        return value switch
        {
            null => null,
            string s => s,
            _ => throw TypeMismatch(key, value, "String"),
        };
    }

    /// <summary>A column read as an integer; null passes through.</summary>
    public static long? AsInt(IReadOnlyDictionary<string, object?> row, string key)
    {
        var value = Get(row, key);
        // A double is rejected even when it holds a whole number, so 3.0 in an integer column is a
        // cast error.
        return value switch
        {
            null => null,
            long i => i,
            _ => throw TypeMismatch(key, value, "int"),
        };
    }

    /// <summary>
    /// A column read as a number; null passes through.
    /// </summary>
    public static double? AsDouble(IReadOnlyDictionary<string, object?> row, string key)
    {
        // An integer widens to double, so 5 reads as 5.0; text such as "5" still throws.
        var value = Get(row, key);
        return value switch
        {
            null => null,
            long i => i,
            double d => d,
            _ => throw TypeMismatch(key, value, "num"),
        };
    }

    /// <summary>A column by name; an absent column reads as null, like a Dart map lookup.</summary>
    public static object? Get(IReadOnlyDictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Dart string interpolation: <c>'$x'</c>. A double renders as Dart's
    /// decimal grammar, not .NET's <c>G17</c> (which turns 1e21 into
    /// <c>1E+21</c> where Dart prints <c>1e+21</c>).
    /// </summary>
    public static string Interpolate(object? value) => value switch
    {
        null => "null",
        string s => s,
        long i => i.ToString(CultureInfo.InvariantCulture),
        double d => DoubleToString(d),
        byte[] b => "[" + string.Join(", ", b.Select(x => x.ToString(CultureInfo.InvariantCulture))) + "]",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    /// <summary>
    /// Dart's <c>double.toString()</c>: shortest round-trip digits, fixed
    /// notation for decimal exponents in [-6, 21), exponential outside,
    /// <c>.0</c> on every whole value, <c>-</c> for negative zero,
    /// <c>Infinity</c>/<c>NaN</c>.
    /// </summary>
    public static string DoubleToString(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsInfinity(value)) return value > 0 ? "Infinity" : "-Infinity";
        // Zero is handled first because the digit normalization below needs at least one nonzero
        // digit.
        if (value == 0) return double.IsNegative(value) ? "-0.0" : "0.0";

        // Shortest round-trip digits as "d[ddd][E±x]" from .NET, normalized to a
        // digit string plus a decimal point position: value = 0.DIGITS * 10^point.
        var roundTrip = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
        var decimalExp = 0;
        var e = roundTrip.IndexOf('E');
        if (e >= 0)
        {
            // The exponent keeps its sign, so "1.5E-07" gives decimalExp -7 and mantissa "1.5".
            decimalExp = int.Parse(roundTrip[(e + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            roundTrip = roundTrip[..e];
        }

        var intPart = roundTrip.IndexOf('.');
        // With no '.' the whole mantissa sits before the point, e.g. "123" gives pointPosition 3.
        var pointPosition = intPart >= 0 ? intPart : roundTrip.Length;
        var digits = roundTrip.Replace(".", string.Empty, StringComparison.Ordinal);

        // Shed leading and trailing zeros, adjusting the decimal point for the leading ones
        // (1000000000000000000000.0 reaches us as 1E+21: digits "1", point 1, exp 21).
        var lead = 0;
        while (lead < digits.Length - 1 && digits[lead] == '0') lead++;
        // The lead loop stops one short of the end, so a lone "0" is never reduced to an empty
        // string.
        digits = digits[lead..].TrimEnd('0');
        // For 0.001 the round-trip text is "0.001": digits "0001", lead 3, so digits "1" and point
        // 1 - 3 = -2.
        var point = pointPosition - lead + decimalExp;
        var len = digits.Length;

        var sb = new System.Text.StringBuilder(value < 0 ? "-" : string.Empty);
        // All digits lie left of the point: 1e21 gives digits "1", point 22, and falls to the
        // exponential branch, while 1e20 gives point 21 and prints as twenty zeros then ".0".
        if (len <= point && point <= 21)
        {
            sb.Append(digits).Append('0', point - len).Append(".0");
        }
        else if (point > 0 && point <= 21)
        {
            // The point falls inside the digits: 123.45 gives digits "12345", point 3, so "123" +
            // "." + "45".
            sb.Append(digits[..point]).Append('.').Append(digits[point..]);
        }
        else if (point > -6 && point <= 0)
        {
            // Leading fractional zeros are written out: point -2 with digits "1" gives "0.001";
            // point -6 (1e-7) goes exponential.
            sb.Append("0.").Append('0', -point).Append(digits);
        }
        else
        {
            // The exponent is one less than point because Dart writes d.ddd; 1.5e-7 has point -6
            // and exponent -7, printed "1.5e-7".
            var exponent = point - 1;
            sb.Append(digits[0]);
            if (len > 1) sb.Append('.').Append(digits[1..]);
            sb.Append('e').Append(exponent < 0 ? '-' : '+').Append(Math.Abs(exponent).ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Step "cast" marks this as a Dart-side type failure; the upgrade wraps it with the step name
    /// rather than rethrowing it bare.
    /// </summary>
    private static LegacySchemaException TypeMismatch(string key, object? value, string expected)
        => new(
            $"Column '{key}' holds a {value!.GetType().Name} where legacy expects a {expected}; legacy fails here too.",
            "cast");
}
