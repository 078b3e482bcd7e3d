namespace QuavaRix.Printing.Layout;

/// <summary>An <see cref="ICanvas"/> that records a list of <see cref="DrawOp"/>s instead of drawing
/// pixels; a <see cref="PageModel"/> is such a list plus its dimensions.</summary>
public sealed class RecordingCanvas : ICanvas
{
    private readonly List<DrawOp> _ops = new();

    /// <summary>Daftar operasi yang direkam, dalam urutan pemanggilan (dari belakang ke depan).</summary>
    public IReadOnlyList<DrawOp> Ops => _ops;

    /// <summary>Records a <see cref="RectOp"/>; a rectangle with neither a fill nor a visible stroke
    /// is skipped.</summary>
    public void Rect(double x, double y, double w, double h, Rgba? fill,
        Rgba? stroke = null, double strokeWidth = 0, double radius = 0)
    {
        // Skips only when there is no fill and no stroke of positive width; a stroke colour with
        // zero width alone records nothing.
        if (fill is null && !(stroke is not null && strokeWidth > 0))
            return;
        _ops.Add(new RectOp(x, y, w, h, fill, stroke, strokeWidth, radius));
    }

    /// <summary>Records a <see cref="GradientOp"/>.</summary>
    public void Gradient(double x, double y, double w, double h, IReadOnlyList<Rgba> colors, double x0, double y0, double x1, double y1)
        => _ops.Add(new GradientOp(x, y, w, h, colors, x0, y0, x1, y1));

    /// <summary>Records an <see cref="EllipseOp"/>.</summary>
    public void Ellipse(double x, double y, double w, double h, Rgba? fill, Rgba? stroke = null, double strokeWidth = 0)
        => _ops.Add(new EllipseOp(x, y, w, h, fill, stroke, strokeWidth));

    /// <summary>Records a <see cref="LineOp"/>.</summary>
    public void Line(double x1, double y1, double x2, double y2, Rgba color, double width)
        => _ops.Add(new LineOp(x1, y1, x2, y2, color, width));

    /// <summary>Records a <see cref="TextOp"/>; empty text is ignored.</summary>
    public void Text(double x, double baseline, string text, TextStyle style, double width)
    {
        // Empty strings never reach the op list, so they cannot start or split a line in the text
        // dump.
        if (text.Length > 0)
            _ops.Add(new TextOp(x, baseline, text, style, width));
    }

    /// <summary>Records an <see cref="ImageOp"/>.</summary>
    public void Image(double x, double y, double w, double h, byte[] data)
        => _ops.Add(new ImageOp(x, y, w, h, data));
}
