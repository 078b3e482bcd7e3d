/*
 * Measures and draws shaped text through WPF FormattedText, laid out right to left in the Urdu
 * culture with Segoe UI, at a weight mapped from the style's face. Install registers an instance
 * in PrintFonts.Complex only when none is set. Measure reports width including trailing
 * whitespace, and Draw positions the same formatting.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Render;

/// <summary>
/// Measures and draws text that needs shaping through WPF's <see cref="FormattedText"/>:
/// Segoe UI, laid out right to left in the Urdu culture, weighted by the style's face.
/// </summary>
public sealed class WpfComplexText : IComplexText
{
    public static void Install()
    {
        PrintFonts.Complex ??= new WpfComplexText();
    }

    public double Measure(string text, TextStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        return Format(text ?? string.Empty, style, Brushes.Black).WidthIncludingTrailingWhitespace;
    }

    private static readonly FontFamily Family = new("Segoe UI");
    private static readonly CultureInfo Urdu = CultureInfo.GetCultureInfo("ur-PK");

    internal static FormattedText Format(string text, TextStyle style, Brush ink) =>
        new(text, Urdu, FlowDirection.RightToLeft,
            new Typeface(Family, FontStyles.Normal, Weight(style.Face), FontStretches.Normal),
            style.Size, ink, 1);

    internal static void Draw(DrawingContext dc, TextOp t, Brush ink)
    {
        var f = Format(t.Text, t.Style, ink);
        // With right-to-left flow the origin is the text's right edge, so adding the width keeps
        // t.X as the left edge. Subtracting the text's own baseline offset moves the top-edge
        // origin onto the op's baseline.
        dc.DrawText(f, new Point(t.X + f.WidthIncludingTrailingWhitespace, t.Baseline - f.Baseline));
    }

    /// <summary>
    /// Faces other than Bold, SemiBold and Medium draw at normal weight.
    /// </summary>
    private static FontWeight Weight(FontFace face) => face switch
    {
        FontFace.Bold => FontWeights.Bold,
        FontFace.SemiBold => FontWeights.SemiBold,
        FontFace.Medium => FontWeights.Medium,
        _ => FontWeights.Normal,
    };
}
