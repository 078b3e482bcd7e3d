using System.Windows;
using System.Windows.Controls;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// A panel that picks its own column count from its width and lays tiles out evenly across it.
///
/// As wide as the window is, no wider than is useful, columns filling the row exactly. This makes the rule one
/// rule instead of numbers pinned by hand, and works in an <see cref="ItemsControl"/> or anything else that lets it be.
///
/// <para>
/// Columns are therefore an output, not an input: <c>Columns = ⌊(Width + Gap) ÷ (MinItemWidth + Gap)⌋</c>, clamped to
/// <see cref="MaxColumns"/>. Below one tile's worth of space the panel is one column - a narrow window gets a full
/// column of tiles, not a sliver each.
/// </para>
/// </summary>
/// <remarks>A panel rather than a <c>UniformGrid</c> subclass because the column count is computed from the width
/// it is given.</remarks>
public sealed class AutoGrid : Panel
{
    public static readonly DependencyProperty MinItemWidthProperty = DependencyProperty.Register(
        nameof(MinItemWidth), typeof(double), typeof(AutoGrid),
        new FrameworkPropertyMetadata(240.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MaxColumnsProperty = DependencyProperty.Register(
        nameof(MaxColumns), typeof(int), typeof(AutoGrid),
        new FrameworkPropertyMetadata(4, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(AutoGrid),
        new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Attached, read from the child. How many columns' worth of width a tile takes.
    /// </summary>
    public static readonly DependencyProperty SpanProperty = DependencyProperty.RegisterAttached(
        "Span", typeof(int), typeof(AutoGrid),
        new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>The narrowest a tile is worth being. <see cref="Columns"/> is how many of these fit.</summary>
    public double MinItemWidth
    {
        get => (double)GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    /// <summary>The most columns an unconstrained width produces. A wider window gets wider <i>tiles</i>, not more.</summary>
    public int MaxColumns
    {
        get => (int)GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public static int GetSpan(DependencyObject o) => (int)o.GetValue(SpanProperty);

    public static void SetSpan(DependencyObject o, int v) => o.SetValue(SpanProperty, v);

    /// <summary>
    /// How many tiles across a width gives. The +<see cref="Gap"/> on the width is what makes the last column count:
    /// there is one gap fewer than there are tiles.
    /// </summary>
    private int Columns(double width)
    {
        // An unconstrained width, such as inside a horizontal scroller, gives the full column
        // count.
        if (double.IsInfinity(width))
        {
            return MaxColumns;
        }

        // Default 1000 wide: (1000 + 20) / (240 + 20) = 3.92, so 3 columns; 1020 wide gives
        // exactly 4.
        var fit = (int)((width + Gap) / (MinItemWidth + Gap));
        // A MaxColumns of zero or below still yields one column, so the item width never divides
        // by zero.
        return Math.Clamp(fit, 1, Math.Max(1, MaxColumns));
    }

    /// <summary>
    /// The row, column and span of every child, shared by measure and arrange so both wrap the same way. Skips
    /// collapsed children, which must not claim a slot.
    /// </summary>
    private IEnumerable<(UIElement Child, int Row, int Column, int Span)> Layout(int columns)
    {
        var row = 0;
        var col = 0;

        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            // A span wider than the row is cut to the row, and one below 1 becomes 1, so every
            // tile fits somewhere.
            var span = Math.Clamp(GetSpan(child), 1, columns);

            // A tile that would overrun the row starts the next one, leaving the gap at the end of
            // the row empty.
            if (col + span > columns)
            {
                row++;
                col = 0;
            }

            yield return (child, row, col, span);
            col += span;
        }
    }

    protected override Size MeasureOverride(Size available)
    {
        var columns = Columns(available.Width);
        var itemWidth = double.IsInfinity(available.Width)
            ? MinItemWidth
            : (available.Width - (Gap * (columns - 1))) / columns;

        // Measured at the width the tile will get, never the width it asks for, so a wrapping tile reports its
        // real height and a row is as tall as its tallest tile.
        var rowHeights = new Dictionary<int, double>();

        foreach (var (child, row, _, span) in Layout(columns))
        {
            // A spanning tile also takes the gaps it covers: span 2 at 240 with gap 20 is 500
            // wide.
            child.Measure(new Size((itemWidth * span) + (Gap * (span - 1)), double.PositiveInfinity));
            rowHeights[row] = Math.Max(rowHeights.GetValueOrDefault(row), child.DesiredSize.Height);
        }

        // One gap fewer than rows; no visible children gives zero height.
        var height = rowHeights.Values.Sum() + (Gap * Math.Max(0, rowHeights.Count - 1));
        // Unconstrained width reports the size of a full row at MinItemWidth: 4 at 240 plus 3 gaps
        // of 20 is 1020.
        return new Size(double.IsInfinity(available.Width) ? (itemWidth * columns) + (Gap * (columns - 1)) : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var columns = Columns(final.Width);
        // Recomputed from the final width, which can differ from what measure was given.
        var itemWidth = (final.Width - (Gap * (columns - 1))) / columns;

        // Every row is as tall as its tallest tile.
        var layout = Layout(columns).ToList();

        // Row heights come from measure's DesiredSize, so arrange stays in step with measure only
        // while both wrap the same way.
        var rowHeights = layout
            .GroupBy(i => i.Row)
            .ToDictionary(g => g.Key, g => g.Max(i => i.Child.DesiredSize.Height));

        var rowTops = new Dictionary<int, double>();
        var top = 0.0;
        foreach (var row in rowHeights.Keys.Order())
        {
            rowTops[row] = top;
            // The gap after the last row adds to no later row, so it never reaches the panel
            // height.
            top += rowHeights[row] + Gap;
        }

        foreach (var (child, row, column, span) in layout)
        {
            child.Arrange(new Rect(
                column * (itemWidth + Gap),
                rowTops[row],
                (itemWidth * span) + (Gap * (span - 1)),
                rowHeights[row]));
        }

        return final;
    }
}
