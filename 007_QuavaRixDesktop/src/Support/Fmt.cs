using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Desktop.Support;

/// <summary>
/// How the screens write money, numbers, quantities, dates and times: the 1.x program's formats
/// (<see cref="LegacyFormatters"/>), dates as dd/MM/yyyy, times on the 12-hour clock, and the shop's
/// currency symbol (<see cref="CurrencySymbol"/>, set from the shop's settings).
/// </summary>
public static class Fmt
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The shop's currency symbol, "Rs." until the settings are read.</summary>
    public static string CurrencySymbol { get; set; } = "Rs.";

    /// <summary>"Rs. 1,250.00".</summary>
    public static string Money(decimal value) => LegacyFormatters.Currency(value, CurrencySymbol);

    public static string Money(double value) => Money((decimal)value);

    public static string Money(decimal value, string symbol) => LegacyFormatters.Currency(value, symbol);

    /// <summary>The amount, or dots in its place for a user who may not see it.</summary>
    public static string MoneyOr(decimal value, bool masked, string? symbol = null) =>
        masked ? (symbol ?? CurrencySymbol) + " ••••" : Money(value, symbol ?? CurrencySymbol);

    /// <summary>"1,250.00": grouped, two decimals, no symbol.</summary>
    public static string Number(decimal value) => LegacyFormatters.Number(value);

    public static string Number(double value) => LegacyFormatters.Number(value);

    /// <summary>A quantity as typed: "4", "12.5", "0.125".</summary>
    public static string Qty(decimal value) => value.Qty();

    /// <summary>A count of things: "1,240".</summary>
    public static string Count(long value) => value.ToString("#,##0", Invariant);

    /// <summary>An amount in few characters for a chip: "950", "12.5K", "4.8M".</summary>
    public static string ShortAmount(decimal value)
    {
        var size = Math.Abs(value);
        return size switch
        {
            >= 1_000_000m => (value / 1_000_000m).ToString("0.#", Invariant) + "M",
            >= 1_000m => (value / 1_000m).ToString("0.#", Invariant) + "K",
            _ => value.ToString("0.##", Invariant),
        };
    }

    public static string Date(DateOnly value) => value.ToString("dd/MM/yyyy", Invariant);

    public static string Date(DateTime value) => value.ToString("dd/MM/yyyy", Invariant);

    public static string Date(DateTimeOffset value) => Date(value.DateTime);

    /// <summary>A stored date or timestamp; text that is no date is shown as it is.</summary>
    public static string Date(string? value) =>
        value is null ? "" : DateTime.TryParse(value, Invariant, DateTimeStyles.None, out var parsed) ? Date(parsed) : value;

    /// <summary>"02:30 PM".</summary>
    public static string Time(DateTime value) => value.ToString("hh:mm tt", Invariant);

    public static string Time(DateTimeOffset value) => Time(value.DateTime);

    public static string Time(TimeOnly value) => value.ToString("hh:mm tt", Invariant);

    /// <summary>"14/10/2026 02:30 PM".</summary>
    public static string DateTime12(DateTime value) => Date(value) + " " + Time(value);

    public static string DateTime12(DateTimeOffset value) => DateTime12(value.DateTime);

    /// <summary>A stored timestamp; text that is no date is shown as it is.</summary>
    public static string DateTime12(string? value) =>
        value is null ? "" : DateTime.TryParse(value, Invariant, DateTimeStyles.None, out var parsed) ? DateTime12(parsed) : value;

    /// <summary>A Pakistani mobile number as "0300-1234567"; anything else as typed.</summary>
    public static string Phone(string phone)
    {
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        if (digits.StartsWith("92", StringComparison.Ordinal) && digits.Length == 12) digits = "0" + digits[2..];
        return digits.Length == 11 && digits.StartsWith("03", StringComparison.Ordinal)
            ? digits[..4] + "-" + digits[4..]
            : phone.Trim();
    }
}
