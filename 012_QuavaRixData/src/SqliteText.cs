using System.Globalization;

namespace QuavaRix.Data;

/// <summary>Values as SQLite itself renders them as text.</summary>
public static class SqliteText
{
    /// <summary>
    /// A REAL as SQLite's <c>CAST(x AS TEXT)</c> writes it (<c>%!.15g</c>): fifteen significant
    /// digits, and always a decimal point, so 2.0 stays "2.0" and 1e20 is "1.0e+20".
    /// </summary>
    public static string Real(double value)
    {
        if (double.IsNaN(value)) return string.Empty;
        if (double.IsInfinity(value)) return value > 0 ? "Inf" : "-Inf";

        string text = value.ToString("G15", CultureInfo.InvariantCulture);
        int exponent = text.IndexOf('E');
        string mantissa = exponent < 0 ? text : text[..exponent];
        if (!mantissa.Contains('.')) mantissa += ".0";
        return exponent < 0 ? mantissa : mantissa + "e" + text[(exponent + 1)..];
    }
}
