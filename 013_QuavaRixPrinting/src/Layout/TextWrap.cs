namespace QuavaRix.Printing.Layout;

/// <summary>The one wrapping rule every Text widget takes.</summary>
/// <remarks>Words onto lines, breaking a word wider than a whole line mid word, and honouring explicit newlines.</remarks>
public static class TextWrap
{
    private const double Epsilon = 0.000001;

    /// <summary>
    /// One line: its text and its measured width, kept together so nobody has to measure the same line twice.
    /// </summary>
    public sealed record Line(string Text, double Width);

    /// <summary>Wraps this text to this measure under this style.</summary>
    public static IReadOnlyList<Line> Wrap(string? text, TextStyle style, double maxWidth, int maxLines = 0)
    {
        ArgumentNullException.ThrowIfNull(style);
        var lines = new List<Line>();
        // CRLF is normalised first so a lone CR never survives as part of a line; an empty text
        // still yields one empty line.
        foreach (string paragraph in (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string? line = null;
            // Splitting on single spaces keeps empty words, so runs of spaces are preserved in the
            // line text.
            foreach (string word in paragraph.Split(' '))
            {
                string joined = line is null ? word : line + " " + word;
                // The epsilon keeps a line that measures exactly the width from wrapping through
                // floating-point error.
                if (Width(joined, style) <= maxWidth + Epsilon)
                {
                    line = joined;
                    continue;
                }
                if (line is not null)
                {
                    lines.Add(new Line(line, Width(line, style)));
                }
                string rest = word;
                // A single character is never split further, so one glyph wider than the line
                // still stands on a line of its own.
                while (rest.Length > 1 && Width(rest, style) > maxWidth + Epsilon)
                {
                    // A cut always takes at least one character, so the loop always makes
                    // progress.
                    int cut = 1;
                    while (cut < rest.Length && Width(rest[..(cut + 1)], style) <= maxWidth + Epsilon)
                    {
                        cut++;
                    }
                    lines.Add(new Line(rest[..cut], Width(rest[..cut], style)));
                    rest = rest[cut..];
                }
                line = rest;
            }
            line ??= string.Empty;
            lines.Add(new Line(line, Width(line, style)));
        }
        if (maxLines > 0 && lines.Count > maxLines)
        {
            // Extra lines are dropped without an ellipsis; maxLines of zero or less means no
            // limit.
            lines.RemoveRange(maxLines, lines.Count - maxLines);
        }
        return lines;
    }

    // Every widget that wraps measures through the same path as the renderers: the face's advances, or the shaper's
    // answer for text that needs shaping.
    private static double Width(string s, TextStyle style) =>
        PrintFonts.Measure(s, style);
}
