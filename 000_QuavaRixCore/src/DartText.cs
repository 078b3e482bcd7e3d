using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace QuavaRix.Core;

/// <summary>
/// Text as the legacy Dart app produced and read it: <c>String.trim()</c>, <c>double.toString()</c>,
/// <c>toStringAsFixed</c> and <c>double.parse</c>. (Data's internal <c>Legacy.Dart</c> holds the
/// same rules for the legacy upgrade.)
/// </summary>
public static partial class DartText
{
    /// <summary>
    /// Dart's <c>trim()</c>, which strips a fixed set of whitespace (not .NET's wider one); null
    /// reads as empty.
    /// </summary>
    public static string Trim(string? text)
    {
        if (text is null) return string.Empty;
        int first = 0, last = text.Length - 1;
        while (first <= last && IsDartSpace(text[first])) first++;
        while (last >= first && IsDartSpace(text[last])) last--;
        return text.Substring(first, last - first + 1);
    }

    /// <summary>Null, empty, or nothing but whitespace once Dart-trimmed.</summary>
    public static bool IsBlank(string? text) => Trim(text).Length == 0;

    private static bool IsDartSpace(char c) =>
        c is (>= '\t' and <= '\r') or ' ' or '\u0085' or '\u00A0' or '\u1680' or (>= '\u2000' and <= '\u200A')
            or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF';

    /// <summary>
    /// Dart's <c>double.parse</c>: surrounding whitespace allowed, then a decimal literal
    /// (<c>1.</c>, <c>.5</c>, <c>-1.e3</c>) or a signed <c>NaN</c> / <c>Infinity</c>.
    /// Anything else throws <see cref="FormatException"/>.
    /// </summary>
    public static double Parse(string text)
    {
        var body = Trim(text);
        var unsigned = body.Length > 0 && body[0] is '+' or '-' ? body[1..] : body;
        if (unsigned == "NaN") return double.NaN;
        if (unsigned == "Infinity") return body[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
        if (!Literal().IsMatch(body)) throw new FormatException($"Invalid double: '{text}'");
        return double.Parse(body, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"^[+\-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+\-]?[0-9]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex Literal();

    /// <summary>
    /// Dart's <c>double.toString()</c>: the shortest digits that read back to the same double,
    /// plain notation while the decimal point falls within 21 places left and 6 right
    /// (<c>1.0</c>, <c>0.000001</c>, <c>100000000000000000000.0</c>), exponent form otherwise
    /// (<c>1e+21</c>, <c>1.5e-7</c>).
    /// </summary>
    public static string ToDartString(this double value)
    {
        if (double.IsNaN(value)) return "NaN";
        if (double.IsInfinity(value)) return value > 0 ? "Infinity" : "-Infinity";
        var sign = double.IsNegative(value) ? "-" : string.Empty;
        if (value == 0) return sign + "0.0";

        // .NET's round-trip form carries the same shortest digits: "123.45", "0.001", "1.5E-07".
        var text = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
        var e = text.IndexOf('E');
        var exponent = e < 0 ? 0 : int.Parse(text[(e + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        var mantissa = e < 0 ? text : text[..e];
        var dot = mantissa.IndexOf('.');
        var whole = dot < 0 ? mantissa : mantissa[..dot];
        var all = whole + (dot < 0 ? string.Empty : mantissa[(dot + 1)..]);
        var digits = all.TrimStart('0');
        // point: how many of the digits stand before the decimal point (may be <= 0 or > length).
        var point = whole.Length + exponent - (all.Length - digits.Length);
        digits = digits.TrimEnd('0');

        string body;
        if (point >= digits.Length && point <= 21)
            body = digits + new string('0', point - digits.Length) + ".0";
        else if (point > 0 && point <= 21)
            body = digits[..point] + "." + digits[point..];
        else if (point > -6 && point <= 0)
            body = "0." + new string('0', -point) + digits;
        else
            body = digits[..1] + (digits.Length > 1 ? "." + digits[1..] : string.Empty)
                   + "e" + (point - 1 < 0 ? "-" : "+") + Math.Abs(point - 1).ToString(CultureInfo.InvariantCulture);
        return sign + body;
    }

    /// <summary>
    /// Dart's <c>toStringAsFixed</c>: the double's exact binary value rounded (half up on the
    /// magnitude) to <paramref name="digits"/> places, so 1.005 gives "1.00" and 2.5 gives "3";
    /// a negative value keeps its sign ("-0.00"); from 1e21 up, <see cref="ToDartString"/>.
    /// </summary>
    public static string ToStringAsFixed(this double value, int digits)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(digits);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(digits, 20);
        if (double.IsNaN(value)) return "NaN";
        if (value >= 1e21 || value <= -1e21) return ToDartString(value);

        // value = mantissa * 2^power exactly; scale by 10^digits and round in whole numbers.
        var bits = BitConverter.DoubleToInt64Bits(value);
        var biased = (int)((bits >> 52) & 0x7FF);
        var mantissa = new BigInteger(bits & 0xF_FFFF_FFFF_FFFFL) + (biased == 0 ? 0 : BigInteger.One << 52);
        var power = (biased == 0 ? 1 : biased) - 1075;
        var scaled = mantissa * BigInteger.Pow(10, digits);
        var units = power >= 0 ? scaled << power : ((scaled << 1) + (BigInteger.One << -power)) >> (1 - power);

        var text = units.ToString(CultureInfo.InvariantCulture).PadLeft(digits + 1, '0');
        if (digits > 0) text = text[..^digits] + "." + text[^digits..];
        return (double.IsNegative(value) ? "-" : string.Empty) + text;
    }

    /// <summary>The decimal as the double the Dart app held, fixed as Dart would.</summary>
    public static string ToStringAsFixed(this decimal value, int digits) => ToStringAsFixed((double)value, digits);
}
