namespace QuavaRix.Printing.Layout;

/// <summary>How content sits across a container's cross axis.</summary>
public enum CrossAlign
{
    Start,
    Center,
    End,
    /// <summary>
    /// Stretch fills the whole cross axis rather than placing content at one side.
    /// </summary>
    Stretch
}

/// <summary>How content is spread along a container's main axis.</summary>
public enum MainAlign
{
    Start,
    Center,
    End,
    /// <summary>
    /// SpaceBetween puts the first and last items at the ends and shares the spare room between
    /// them.
    /// </summary>
    SpaceBetween
}

/// <summary>The weight a piece of text is printed in.</summary>
public enum FontFace
{
    Regular,
    Medium,
    SemiBold,
    Bold
}

/// <summary>Direction a paper gradient runs.</summary>
public enum GradientDirection { TopLeftToBottomRight, LeftToRight }

/// <summary>The paper a layout is made for.</summary>
public enum PaperKind
{
    /// <summary>80 mm rolls.</summary>
    Roll80,

    /// <summary>A4 sheets.</summary>
    A4
}

/// <summary>Which of a table's borders are drawn.</summary>
public enum TableBorder
{
    None,
    All,
    /// <summary>
    /// Draws the lines between rows and along the bottom, but no outer sides or top.
    /// </summary>
    HorizontalInsideAndBottom
}

/// <summary>How a line of text sits within its width.</summary>
public enum TextAlign
{
    Left,
    Center,
    Right
}

/// <summary>The surface a laid-out document is drawn on.</summary>
public interface ICanvas
{
    /// <summary>
    /// A null fill or stroke leaves that part undrawn; radius rounds the corners.
    /// </summary>
    void Rect(double x, double y, double w, double h, Rgba? fill, Rgba? stroke = null, double strokeWidth = 0, double radius = 0);
    /// <summary>
    /// The gradient runs from (x0, y0) to (x1, y1) through the given colours in order.
    /// </summary>
    void Gradient(double x, double y, double w, double h, IReadOnlyList<Rgba> colors, double x0, double y0, double x1, double y1);
    void Ellipse(double x, double y, double w, double h, Rgba? fill, Rgba? stroke = null, double strokeWidth = 0);
    void Line(double x1, double y1, double x2, double y2, Rgba color, double width);
    /// <summary>
    /// Text is placed by its baseline, not its top, within the given width.
    /// </summary>
    void Text(double x, double baseline, string text, TextStyle style, double width);
    void Image(double x, double y, double w, double h, byte[] data);
}

/// <summary>Measures text, so layout needs no printer of its own.</summary>
public interface IComplexText
{
    /// <summary>
    /// Returns the width the text takes in the given style, so layout can wrap and align without a
    /// printer.
    /// </summary>
    double Measure(string text, TextStyle style);
}

/// <summary>Content that can be cut into slices across pages.</summary>
public interface ISplittable
{
    /// <summary>
    /// Each slice is laid out to fit the constraints, so a long block can continue on following
    /// pages.
    /// </summary>
    IReadOnlyList<Laid> Slices(Constraints constraints);
}
