namespace QuavaRix.Printing.Layout;

/// <summary>A block of text: wrapped to its constraints, every line measured once at layout time.</summary>
/// <remarks>
/// Measuring per line is this widget's whole reason to exist: a line's own left edge is needed before it can be
/// drawn centred or flush right, and a line's width is what its box is told.
/// </remarks>
public sealed class Text(string? text, TextStyle style, TextAlign align = TextAlign.Left, int maxLines = 0) : Widget
{
    /// <summary>Wraps, measures each line, and claims the widest of them at this many line heights.</summary>
    public override Laid Layout(Constraints constraints)
    {
        FontMetrics face = PrintFonts.For(Style.Face);
        IReadOnlyList<TextWrap.Line> lines = TextWrap.Wrap(Value, Style, constraints.MaxWidth, maxLines);
        double lineHeight = face.LineHeightEm * Style.Size;
        double ascent = face.AscentEm * Style.Size;
        // Wrap always returns at least one line, so Max never sees an empty list.
        double width = constraints.Constrain(lines.Max(l => l.Width));
        double height = lines.Count * lineHeight;
        return new Laid(width, height, (canvas, x, y) =>
        {
            for (int i = 0; i < lines.Count; i++)
            {
                TextWrap.Line line = lines[i];
                // Alignment uses the constrained width, so a line wider than a tight width starts
                // left of x when centred or right-aligned.
                double left = align switch
                {
                    TextAlign.Center => x + ((width - line.Width) / 2),
                    TextAlign.Right => x + width - line.Width,
                    _ => x,
                };
                // Text is placed at its baseline, one ascent below the top of its line.
                canvas.Text(left, y + (i * lineHeight) + ascent, line.Text, Style, line.Width);
            }
        });
    }

    /// <summary>The text to draw.</summary>
    public string Value { get; } = text ?? string.Empty;

    /// <summary>How to draw it.</summary>
    public TextStyle Style { get; } = style;
}
