/*
 * Draws a bar chart of Values, scaled against MaxY, together with five gridlines, amount captions
 * and per-bar labels, all inside OnRender. Mouse movement maps the pointer's x into a bar slot and
 * stores it in _hover. It also opens the shared tooltip with that bar's Tooltips entry, and
 * OnRender draws the hovered bar at reduced opacity. Setting Values or Tooltips resets the hover,
 * closes the tooltip and rebuilds the automation help text. Brushes and colours come from
 * resources when found, and from fixed fallbacks otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using QuavaRix.Desktop.Support;

namespace QuavaRix.Desktop.Views.Reports.Controls;

/// <summary>
/// A lightweight bar chart drawn directly in OnRender, without per-bar elements.
/// Tooltips come from one shared ToolTip object, chosen by hit-testing the mouse;
/// the joined tooltip texts are also exposed as the automation help text.
/// </summary>
public sealed class BarChart : FrameworkElement
{
    /// <summary>
    /// AxisWidth is the left strip for the amount captions, LabelHeight the bottom strip for bar
    /// labels, and TopPad the gap above the plot. MaxBarWidth caps bar width in wide slots.
    /// </summary>
    const double AxisWidth = 44, LabelHeight = 24, TopPad = 8, MaxBarWidth = 16;

    /// <summary>
    /// Besides forcing a redraw, OnDataChanged clears the hover state, because old indexes may not
    /// match the new data.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values),
        typeof(IReadOnlyList<double>), typeof(BarChart), new FrameworkPropertyMetadata(
            null, FrameworkPropertyMetadataOptions.AffectsRender, OnDataChanged));

    /// <summary>One short label per bar.</summary>
    public static readonly DependencyProperty LabelsProperty =
        DependencyProperty.Register(nameof(Labels), typeof(IReadOnlyList<string>), typeof(BarChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Tooltip text per bar; the hovered bar's text is shown.</summary>
    public static readonly DependencyProperty TooltipsProperty =
        DependencyProperty.Register(nameof(Tooltips), typeof(IReadOnlyList<string>), typeof(BarChart),
            new FrameworkPropertyMetadata(null, OnDataChanged));

    /// <summary>
    /// The value drawn at the full plot height. OnRender treats zero or a negative value as 100.
    /// </summary>
    public static readonly DependencyProperty MaxYProperty = DependencyProperty.Register(nameof(MaxY),
        typeof(double), typeof(BarChart), new FrameworkPropertyMetadata(100d,
            FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The bar at this index uses the alternate colour pair; the default of -1 matches no bar.
    /// </summary>
    public static readonly DependencyProperty HighlightIndexProperty = DependencyProperty.Register(
        nameof(HighlightIndex), typeof(int), typeof(BarChart), new FrameworkPropertyMetadata(-1,
            FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Hides the axis amount captions; the bar shapes stay.</summary>
    public static readonly DependencyProperty HideAmountsProperty = DependencyProperty.Register(
        nameof(HideAmounts), typeof(bool), typeof(BarChart), new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.AffectsRender));

    readonly ToolTip _tip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };
    /// <summary>
    /// Index of the bar under the mouse, or -1 when there is none. It is written by the mouse
    /// handlers and read by OnRender.
    /// </summary>
    int _hover = -1;

    public BarChart()
    {
        Focusable = false;
        SnapsToDevicePixels = true;
        ToolTip = _tip;
        // Zero delays and the largest show duration make the tooltip appear at once and stay open
        // while the pointer moves between bars.
        ToolTipService.SetInitialShowDelay(this, 0);
        ToolTipService.SetBetweenShowDelay(this, 0);
        ToolTipService.SetShowDuration(this, int.MaxValue);
        // MeasureOverride also uses MinHeight as the floor for the height it requests.
        MinHeight = 160;
    }

    public IReadOnlyList<double> Values
    {
        get => (IReadOnlyList<double>)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }
    public IReadOnlyList<string> Labels
    {
        get => (IReadOnlyList<string>)GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }
    public IReadOnlyList<string> Tooltips
    {
        get => (IReadOnlyList<string>)GetValue(TooltipsProperty);
        set => SetValue(TooltipsProperty, value);
    }
    public double MaxY
    {
        get => (double)GetValue(MaxYProperty);
        set => SetValue(MaxYProperty, value);
    }
    public int HighlightIndex
    {
        get => (int)GetValue(HighlightIndexProperty);
        set => SetValue(HighlightIndexProperty, value);
    }
    public bool HideAmounts
    {
        get => (bool)GetValue(HideAmountsProperty);
        set => SetValue(HideAmountsProperty, value);
    }

    static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (BarChart)d;
        c._hover = -1;
        c._tip.IsOpen = false;   // a stale ToolTip.Content is never re-evaluated
        // Newlines become spaces and entries are joined with "; ". For example, "Jan\n1,200" and
        // "Feb\n900" give "Jan 1,200; Feb 900". A null Tooltips clears the help text.
        AutomationProperties.SetHelpText(c, c.Tooltips is { } tips ? string.Join("; ", tips.Select(t => t.Replace('\n', ' '))) : string.Empty);
        // Needed because TooltipsProperty has no AffectsRender flag of its own.
        c.InvalidateVisual();
    }

    /// <summary>
    /// Unbounded space gets 480 by 220. Otherwise the chart takes the full available width and at
    /// least MinHeight of height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 480 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 220 : Math.Max(MinHeight, availableSize.Height));

    protected override void OnRender(DrawingContext dc)
    {
        var values = Values ?? System.Array.Empty<double>();
        double w = ActualWidth, h = ActualHeight;
        // Too small for the axis strip and label strip, so nothing is drawn, not even the hit
        // area.
        if (w <= AxisWidth + 10 || h <= LabelHeight + TopPad + 10) return;
        // A transparent fill over the whole area makes every point hit-testable, so OnMouseMove
        // fires between and above bars rather than only over drawn shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h)); // hit area
        var plot = new Rect(AxisWidth, TopPad, w - AxisWidth, h - LabelHeight - TopPad);
        double yMax = MaxY > 0 ? MaxY : 100;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(TryFindResource("SansFont") as FontFamily ?? new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var faint = Brush("TextMutedBrush", Color.FromRgb(95, 110, 102));
        var axisPen = new Pen(Brush("BorderSubtleBrush", Color.FromRgb(220, 230, 223)), 1);
        axisPen.Freeze();
        // Five gridlines with amount captions.
        for (var i = 0; i <= 5; i++)
        {
            // With yMax = 1000, the captions read 0, 200, and so on up to 1000, from bottom to
            // top. Rounding and then adding 0.5 puts each 1-pixel line on a pixel centre so it
            // stays sharp.
            double v = yMax / 5 * i;
            double yPos = Math.Round(plot.Bottom - (plot.Height * i / 5)) + 0.5;
            dc.DrawLine(axisPen, new Point(plot.Left, yPos), new Point(plot.Right, yPos));
            if (HideAmounts) continue;   // shape only, no caption
            var tick = new FormattedText(Fmt.ShortAmount((decimal)v), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, 11, faint, pixelsPerDip);
            dc.DrawText(tick, new Point(plot.Left - 8 - tick.Width, yPos - (tick.Height / 2)));
        }
        // Gridlines are drawn even when there are no values.
        if (values.Count == 0) return;
        // Each bar is centred in an equal slot. A 400-wide plot with 10 values gives slot 40 and
        // barW = min(16, 24) = 16; with 40 values, slot 10 gives barW 6.
        double slot = plot.Width / values.Count;
        double barW = Math.Min(MaxBarWidth, slot * 0.6);
        var labels = Labels ?? System.Array.Empty<string>();
        for (var i = 0; i < values.Count; i++)
        {
            double xc = plot.Left + (slot * i) + (slot / 2);
            // Clamped to the range 0 to 1, so negative values draw no bar and values above yMax
            // stop at the top of the plot.
            double fraction = Math.Max(0, Math.Min(1, values[i] / yMax));
            double barHeight = fraction * plot.Height;
            // Bars under half a pixel tall are skipped, but their label is still drawn.
            if (barHeight > 0.5)
            {
                var barRect = new Rect(xc - (barW / 2), plot.Bottom - barHeight, barW, barHeight);
                bool selected = i == HighlightIndex;
                // The gradient runs from the darker colour at the bottom to the lighter one at the
                // top.
                var fill = new LinearGradientBrush(
                    selected ? Colour("Harvest500", 200, 137, 10) : Colour("Leaf800", 19, 87, 58),
                    selected ? Colour("Harvest300", 245, 196, 48) : Colour("Leaf500", 51, 150, 106),
                    new Point(0.5, 1), new Point(0.5, 0));
                if (i == _hover) fill.Opacity = 0.85;
                // Frozen after the opacity is set, since a frozen brush can no longer change.
                fill.Freeze();
                // The corner radius is at most 5 and never more than half the bar width.
                dc.DrawGeometry(fill, null, TopRounded(barRect, Math.Min(5, barW / 2)));
            }
            // If Labels is shorter than Values, the trailing bars get no label; extra labels are
            // ignored.
            if (i < labels.Count)
            {
                var tick = new FormattedText(labels[i], CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, typeface, 11, faint, pixelsPerDip);
                dc.DrawText(tick, new Point(xc - (tick.Width / 2), plot.Bottom + 6));
            }
        }
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var values = Values;
        int hover = -1;
        if (values is { Count: > 0 })
        {
            // This uses the same slot width as OnRender, so the index matches the drawn bar, and
            // positions past the right edge map to the last bar. Example: ActualWidth 444 with 10
            // values gives slot 40, and mouse x 130 becomes 86, which is index 2.
            double x = e.GetPosition(this).X - AxisWidth;
            double slot = (ActualWidth - AxisWidth) / values.Count;
            if (x >= 0 && slot > 0) hover = Math.Min(values.Count - 1, (int)(x / slot));
        }
        // Only a change of hovered bar updates the tooltip and redraws.
        if (hover == _hover) return;
        _hover = hover;
        var tips = Tooltips;
        // A bar with no Tooltips entry still shows the hover shading, but the tooltip closes.
        if (hover >= 0 && tips is not null && hover < tips.Count)
        {
            _tip.Content = tips[hover];
            _tip.IsOpen = true;
        }
        else _tip.IsOpen = false;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving the control clears the hover shading and hides the tooltip.
        _hover = -1;
        _tip.IsOpen = false;
        InvalidateVisual();
    }

    /// <summary>
    /// Traces the outline up the left edge, arcs over both top corners, and comes down the right
    /// edge; closing the figure forms the flat bottom. The radius is capped at the bar height, so
    /// arcs on short bars stay inside the rectangle.
    /// </summary>
    static Geometry TopRounded(Rect r, double radius)
    {
        radius = Math.Min(radius, r.Height);
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(r.Left, r.Bottom), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(r.Left, r.Top + radius), true, false);
            ctx.ArcTo(new Point(r.Left + radius, r.Top), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(r.Right - radius, r.Top), true, false);
            ctx.ArcTo(new Point(r.Right, r.Top + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(r.Right, r.Bottom), true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// If the resource is missing or is not a Brush, a new solid brush of the fallback colour is
    /// made.
    /// </summary>
    Brush Brush(string key, Color fallback) =>
        TryFindResource(key) is Brush b ? b : new SolidColorBrush(fallback);

    /// <summary>
    /// The resource must be a Color value, not a brush, to be used; otherwise the given RGB
    /// fallback is used.
    /// </summary>
    Color Colour(string key, byte r, byte g, byte b) =>
        TryFindResource(key) is Color c ? c : Color.FromRgb(r, g, b);
}
