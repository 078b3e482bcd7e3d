namespace QuavaRix.Printing.Layout;

/// <summary>
/// A single line that shrinks to fit its measure, down to a minimum size a receipt can still be read at.
/// </summary>
/// <remarks>
/// The shrunken size is floored to a tenth of a point rather than rounded, so the shrunken line never lands past
/// its measure.
/// </remarks>
public sealed class FitText(string? text, TextStyle style, TextAlign align = TextAlign.Left, double minSize = 6) : Widget
{
    /// <summary>Measures, shrinks if it has to, and lays out a single line that keeps the unshrunk style's height.</summary>
    public override Laid Layout(Constraints constraints)
    {
        FontMetrics natural = PrintFonts.For(style.Face);
        // unwrapped: only past the measure is there a shrink to do
        double width = PrintFonts.Measure(text ?? string.Empty, style);
        TextStyle fitted = style;
        if (width > constraints.MaxWidth && width > 0)
        {
            // Example: 10 pt text of width 120 in 100 points gives floor(83.3) / 10 = 8.3 pt; the
            // minSize floor may leave it wider than the measure.
            double size = Math.Max(minSize, Math.Floor(style.Size * constraints.MaxWidth / width * 10) / 10);
            fitted = style.With(size: size);
        }
        // One line only, so a text that still does not fit is broken and its tail dropped rather
        // than wrapped.
        Laid laid = new Text(text ?? string.Empty, fitted, align, 1).Layout(constraints);
        // The line claims the unshrunk style's height, and the paint moves down by the ascent the shrinking lost,
        // so the shrunken glyphs share the natural baseline.
        double height = natural.LineHeightEm * style.Size;
        // Example: ascent 0.9 em shrunk from 10 to 8 pt moves the paint down 1.8 points.
        double shift = (natural.AscentEm * style.Size) - (natural.AscentEm * fitted.Size);
        return new Laid(laid.Width, height, (canvas, x, y) => laid.Paint(canvas, x, y + shift));
    }
}
