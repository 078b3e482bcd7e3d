using System.Globalization;

namespace QuavaRix.Desktop.Support;

/// <summary>
/// Typing a date as dd/MM/yyyy: only digits are kept (at most eight), the slashes come by themselves after
/// the day and the month, and a slash typed after one digit pads it ("1/" gives "01/"). A two-digit year
/// counts as this century. <see cref="Edit.Century"/> says the year typed so far is "19" or "20", so the
/// person may still be typing a four-digit year.
/// </summary>
public static class DateText
{
    /// <summary>The text after an edit, where the caret goes, and whether a full year may still be coming.</summary>
    public sealed record Edit(string Text, int Caret, bool Century);

    private const int MaxDigits = 8;

    public static Edit Type(string text, int caret, int end, string typed, bool century)
    {
        var before = DigitsOf(text[..caret]);
        var after = DigitsOf(text[end..]);
        foreach (var c in typed)
        {
            if (char.IsAsciiDigit(c))
            {
                if (before.Length + after.Length < MaxDigits) before += c;
            }
            else if (c is '/' or '-' or '.' && before.Length is 1 or 3 && after.Length == 0)
            {
                // A separator after one digit of the day or month: that part was a single digit.
                before = before[..^1] + "0" + before[^1];
            }
        }
        return Make(before, after);
    }

    public static Edit Backspace(string text, int caret, int end, bool century)
    {
        if (end > caret) return Make(DigitsOf(text[..caret]), DigitsOf(text[end..]));
        var before = DigitsOf(text[..caret]);
        return Make(before.Length == 0 ? before : before[..^1], DigitsOf(text[caret..]));
    }

    public static Edit Delete(string text, int caret, int end, bool century)
    {
        if (end > caret) return Make(DigitsOf(text[..caret]), DigitsOf(text[end..]));
        var after = DigitsOf(text[caret..]);
        return Make(DigitsOf(text[..caret]), after.Length == 0 ? after : after[1..]);
    }

    /// <summary>A whole date pasted (any separators, two- or four-digit year) replaces the text; anything else is typed.</summary>
    public static Edit Paste(string text, int caret, int end, string pasted, bool century)
    {
        var parts = pasted.Trim().Split(['/', '-', '.', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 3 && parts.All(p => p.All(char.IsAsciiDigit))
            && parts[0].Length <= 2 && parts[1].Length <= 2 && parts[2].Length is 2 or 4)
        {
            var digits = parts[0].PadLeft(2, '0') + parts[1].PadLeft(2, '0') + parts[2];
            return Make(digits, "");
        }
        return Type(text, caret, end, pasted, century);
    }

    /// <summary>The date the text names, when it is a whole real date; a two-digit year is 20yy.</summary>
    public static DateTime? Committed(string text)
    {
        var digits = DigitsOf(text);
        if (digits.Length is not (6 or 8)) return null;
        var day = int.Parse(digits[..2], CultureInfo.InvariantCulture);
        var month = int.Parse(digits[2..4], CultureInfo.InvariantCulture);
        var year = int.Parse(digits[4..], CultureInfo.InvariantCulture);
        if (digits.Length == 6) year += 2000;
        if (year < 1 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;
        return new DateTime(year, month, day);
    }

    /// <summary>True while the year may still grow to four digits: three typed, or "19"/"20" just typed.</summary>
    public static bool MayBeFullYear(string text, bool century)
    {
        var year = DigitsOf(text) is { Length: > 4 } digits ? digits[4..] : "";
        return year.Length == 3 || (year.Length == 2 && century);
    }

    private static string DigitsOf(string text) => new(text.Where(char.IsAsciiDigit).ToArray());

    private static Edit Make(string before, string after)
    {
        var digits = before + after;
        var shaped = Shape(digits);
        var year = digits.Length > 4 ? digits[4..] : "";
        return new Edit(shaped, CaretAfter(shaped, before.Length), year is "19" or "20");
    }

    private static string Shape(string digits)
    {
        if (digits.Length <= 2) return digits;
        if (digits.Length <= 4) return digits[..2] + "/" + digits[2..];
        return digits[..2] + "/" + digits[2..4] + "/" + digits[4..];
    }

    /// <summary>The position just after the given number of digits, past a slash that follows them.</summary>
    private static int CaretAfter(string shaped, int digits)
    {
        var seen = 0;
        for (var i = 0; i < shaped.Length; i++)
        {
            if (seen == digits) return shaped[i] == '/' ? i + 1 : i;
            if (char.IsAsciiDigit(shaped[i])) seen++;
        }
        return shaped.Length;
    }
}
