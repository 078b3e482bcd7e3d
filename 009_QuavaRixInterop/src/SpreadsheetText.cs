using System.Linq;
using System.Text.RegularExpressions;

namespace QuavaRix.Interop;

public static partial class SpreadsheetText
{
    // Закрытый набор командных префиксов, которые Excel / Apps Script воспринимают
    // как начало формулы: ASCII (=+-@, табуляция, переводы строк) и полноширинные
    // варианты U+FF1D/U+FF0B/U+FF0D/U+FF20.
    private static readonly string[] Triggers = ["=", "+", "-", "@", "\t", "\r", "\n",
        "＝", "＋", "－", "＠"];

    /// <summary>
    /// Null or empty is never formula-like. A trigger prefix counts unless the whole value is a
    /// signed number, so "-42" passes unchanged while "=SUM(A1)" and "-A1" are flagged.
    /// </summary>
    public static bool IsFormulaLike(string value)
        => !string.IsNullOrEmpty(value) && Triggers.Any(t => value.StartsWith(t, StringComparison.Ordinal))
            && !SignedNumber().IsMatch(value);

    public static string Safe(string value) => IsFormulaLike(value) ? "'" + value : value;

    /// <summary>
    /// Sign first, then only digits, whitespace, dots, commas and parentheses, e.g. "+1 (555)
    /// 0100".
    /// </summary>
    [GeneratedRegex(@"^[+\-][0-9 \t\r\n\f\v.,()]*$", RegexOptions.CultureInvariant)]
    private static partial Regex SignedNumber();
}
