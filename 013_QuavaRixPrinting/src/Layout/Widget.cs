namespace QuavaRix.Printing.Layout;

/// <summary>The widths a widget may take when it lays out.</summary>
public readonly record struct Constraints(double MinWidth, double MaxWidth, bool ShrinkWrap = false)
{
    /// <summary>Anything from nothing up to <paramref name="max"/>.</summary>
    public static Constraints Loose(double max) => new(0, Math.Max(0, max), false);

    /// <summary>Exactly <paramref name="width"/>.</summary>
    public static Constraints Tight(double width) => new(Math.Max(0, width), Math.Max(0, width), false);

    /// <summary>The width a child must actually be laid out at under these constraints.</summary>
    public double Constrain(double width) => Math.Max(MinWidth, Math.Min(MaxWidth, width));

    /// <summary>These constraints with this much width taken off, for decoration drawn around a child.</summary>
    public Constraints Deflate(double horizontal) => new(
        Math.Max(0, MinWidth - horizontal), Math.Max(0, MaxWidth - horizontal), ShrinkWrap);
}

/// <summary>One laid-out shape: its measure, and a way to paint it at any position without laying it out again.</summary>
/// <remarks>
/// Paint takes the pen position as an origin and draws from it, so a child is measured once and then placed by
/// its parent.
/// </remarks>
public sealed class Laid(double width, double height, Action<ICanvas, double, double>? paint = null)
{
    /// <summary>The width this widget claims.</summary>
    public double Width { get; } = width;

    /// <summary>The height this widget claims.</summary>
    public double Height { get; } = height;

    /// <summary>Draws with this widget's left edge at <paramref name="x"/> and its top edge at <paramref name="y"/>.</summary>
    public void Paint(ICanvas canvas, double x, double y) => paint?.Invoke(canvas, x, y);
}

/// <summary>One shape in the layout: measure against constraints, then paint at the measured origin.</summary>
public abstract class Widget
{
    /// <summary>The space this shape claims under these constraints.</summary>
    public abstract Laid Layout(Constraints constraints);
}
