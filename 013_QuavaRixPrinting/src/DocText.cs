using System;
using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Printing;

/// <summary>
/// Display formatters for printed documents.
/// </summary>
/// <remarks>The value-parsing helpers these builders need live in
/// <see cref="QuavaRix.Core.Dec"/>; this holds what is specific to the
/// document-building batch.</remarks>
public static class DocText
{
    /// <summary>
    /// The culture behind the fixed date/time stamps — <c>'DD/MM/YYYY'</c>,
    /// <c>'hh:mm AM/PM'</c> and <c>'DD/MM/YYYY hh:mm AM/PM'</c> — which are
    /// printed verbatim, not as locale-aware text.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats <paramref name="value"/>'s date as <c>'DD/MM/YYYY'</c>.
    /// </summary>
    public static string Date(DateTime value)
        => value.ToString("dd/MM/yyyy", En);

    /// <summary>
    /// Formats <paramref name="value"/>'s time as <c>'hh:mm AM/PM'</c>
    /// (12-hour, two-digit padded both components, no seconds) — e.g. <c>'09:05 AM'</c>.
    /// </summary>
    public static string Time(DateTime value)
        => value.ToString("hh:mm tt", En);

    /// <summary>
    /// Formats <paramref name="value"/> as <see cref="Date"/> and <see cref="Time"/>,
    /// space-separated.
    /// </summary>
    public static string DateTime(System.DateTime value)
        => value.ToString("dd/MM/yyyy hh:mm tt", En);

    /// <summary>
    /// Formats <paramref name="value"/> as <c>'dd MMM yyyy'</c> — e.g. <c>08 Jul 2026</c>.
    /// </summary>
    public static string LongDate(System.DateTime value)
        => value.ToString("dd MMM yyyy", En);

    /// <summary>
    /// <paramref name="value"/> with a fixed number of <paramref name="digits"/>,
    /// via <see cref="QuavaRix.Core.DartText"/>'s <c>ToStringAsFixed</c>.
    /// </summary>
    public static string Fixed(decimal value, int digits = 2)
        => QuavaRix.Core.DartText.ToStringAsFixed(value, digits);

    /// <summary>
    /// A quantity without a fractional part when it is whole; otherwise its
    /// plain number text.
    /// </summary>
    public static string Fqty(decimal value)
    {
        // Comparing with the truncated value decides the layout. For example, 5.00 prints as "5",
        // while 2.5 prints in its plain number form.
        var n = Dec.ToReal(value);
        // Zero fixed digits on a whole number drops any trailing ".0" that the plain form might
        // add.
        return n != Math.Truncate(n) ? QuavaRix.Core.DartText.ToDartString(n) : QuavaRix.Core.DartText.ToStringAsFixed(n, 0);
    }

    /// <summary>
    /// A money amount with the shop's currency <paramref name="symbol"/>.
    /// </summary>
    public static string Currency(decimal value, string symbol)
        => QuavaRix.Core.LegacyFormatters.Currency(value, symbol);

    /// <summary>
    /// A quantity as formatted by <see cref="QuavaRix.Core.LegacyFormatters.Qty"/>.
    /// </summary>
    public static string Qty(decimal value)
        => QuavaRix.Core.LegacyFormatters.Qty(value);

    /// <summary>
    /// A whole number with group separators (<c>'#,##0'</c>), rounded half away
    /// from zero.
    /// </summary>
    public static string Num(decimal value)
    {
        var n = Dec.ToReal(value);
        // The absolute value is rounded and the sign is added back afterwards, so halves round
        // away from zero on both sides. For example, 2.5 gives "3" and -2.5 gives "-3".
        var rounded = Math.Round(Math.Abs(n), MidpointRounding.AwayFromZero);
        // The invariant culture always uses comma grouping whatever the machine's locale, so
        // 1234567.4 gives "1,234,567".
        var intText = rounded.ToString("#,0", En);
        // The rounded value is never negative, so this prefix is the only place a minus sign comes
        // from.
        return (n < 0 ? "-" : "") + intText;
    }
}
