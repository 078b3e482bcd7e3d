using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// The places the till's typed numbers become values: amounts and
/// quantities, parsed the same way on every path.
/// </summary>
public static class TillNumbers
{
    /// <summary>
    /// Trims, then reads an optional sign followed by <c>Infinity</c>,
    /// an unsigned <c>NaN</c>, or a plain decimal literal with an optional
    /// exponent. Anything else is <see langword="null"/>.
    /// </summary>
    public static double? TryParseDouble(string? text)
    {
        var trimmed = DartText.Trim(text);
        if (trimmed.Length == 0) return null;

        var body = trimmed;
        var negative = false;
        // Only one leading sign is taken; "--5" leaves "-5", which fails the literal check.
        if (body[0] is '+' or '-')
        {
            negative = body[0] == '-';
            body = body.Substring(1);
        }

        if (body == "Infinity")
            return negative ? double.NegativeInfinity : double.PositiveInfinity;
        // A signed NaN such as "-NaN" is rejected, while a signed Infinity is accepted.
        if (body == "NaN")
            return trimmed[0] is '+' or '-' ? null : double.NaN;

        // The strict literal check keeps double.Parse from accepting forms such as thousands
        // separators or hex; "5.", ".5" and "1e3" pass, "." does not.
        if (!IsDecimalLiteral(body)) return null;
        var value = double.Parse(body,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture);
        return negative ? -value : value;
    }

    /// <summary>
    /// Trims, then reads an optional sign followed by decimal digits or a
    /// <c>0x</c> hexadecimal literal. Anything else, or a value outside
    /// <see cref="long"/>, is <see langword="null"/>.
    /// </summary>
    public static long? TryParseInt(string? text)
    {
        var trimmed = DartText.Trim(text);
        if (trimmed.Length == 0) return null;

        var negative = false;
        var body = trimmed;
        if (body[0] is '+' or '-')
        {
            negative = body[0] == '-';
            body = body.Substring(1);
        }
        if (body.Length == 0) return null;

        // "0x" on its own is too short for this branch and then fails the digit check, giving
        // null.
        if (body.Length > 2 && body[0] == '0' && body[1] is 'X' or 'x')
        {
            var hex = body.Substring(2);
            if (!hex.All(char.IsAsciiHexDigit)) return null;
            // Limited to long.MaxValue, so "-0x8000000000000000" is null even though
            // "-9223372036854775808" parses below.
            if (!ulong.TryParse(hex, NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out var unsigned)
                || unsigned > long.MaxValue) return null;
            return negative ? -(long)unsigned : (long)unsigned;
        }

        if (!body.All(char.IsAsciiDigit)) return null;
        // The sign is put back before parsing so that long.MinValue is reachable; parsing the
        // digits alone would overflow.
        if (negative)
            return long.TryParse("-" + body, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var signed) ? signed : null;
        return long.TryParse(body, NumberStyles.None,
            CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// What a typed amount records: unparseable text counts as zero, then
    /// <see cref="Sanitize(double)"/> applies.
    /// </summary>
    public static decimal ParseAmount(string? text)
        => Sanitize(TryParseDouble(text) ?? 0);

    /// <summary>
    /// Sanitization on an already-decided amount: a non-finite or
    /// non-positive amount is zero, and everything else passes unchanged.
    /// </summary>
    public static decimal Sanitize(double value)
        => double.IsFinite(value) && value > 0 ? ToDecimal(value) : 0m;

    /// <summary>
    /// The same rule for a value already in <see cref="decimal"/>, so both
    /// types agree on what a bad figure becomes without round-tripping
    /// through double.
    /// </summary>
    public static decimal Sanitize(decimal value) => value > 0 ? value : 0m;

    /// <summary>
    /// The double's round-trip text read as a decimal; <c>Dec.FromReal</c>
    /// when that text does not parse.
    /// </summary>
    internal static decimal ToDecimal(double value)
        => decimal.TryParse(value.ToString("R", CultureInfo.InvariantCulture),
               NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : Dec.FromReal(value);

    /// <summary>
    /// Digits with an optional decimal point (at least one digit in all),
    /// then an optional exponent with an optional sign and at least one digit.
    /// </summary>
    private static bool IsDecimalLiteral(string s)
    {
        var i = 0;
        var digits = 0;
        while (i < s.Length && char.IsAsciiDigit(s[i]))
        {
            i++;
            digits++;
        }
        if (i < s.Length && s[i] == '.')
        {
            i++;
            while (i < s.Length && char.IsAsciiDigit(s[i]))
            {
                i++;
                digits++;
            }
        }
        // Counts digits on both sides of the point, so a lone "." is rejected.
        if (digits == 0) return false;

        if (i < s.Length && s[i] is 'E' or 'e')
        {
            i++;
            if (i < s.Length && s[i] is '+' or '-') i++;
            var exponentDigits = 0;
            while (i < s.Length && char.IsAsciiDigit(s[i]))
            {
                i++;
                exponentDigits++;
            }
            // An exponent marker needs digits, so "1e" and "1e+" fail.
            if (exponentDigits == 0) return false;
        }
        // Any trailing character, such as "1.2.3" or "5x", makes the whole text invalid.
        return i == s.Length;
    }
}
