/*
 * Lays out printable widgets: each Layout call takes width constraints and returns a Laid holding
 * the measured width and height plus a paint callback that closes over the already-laid children,
 * so measuring happens once and painting only replays positions. Parents deflate or tighten
 * constraints, lay out children, then size themselves from the results. Widgets implementing
 * ISplittable also offer Slices, a list of separately sized pieces meant to be stacked vertically,
 * as Table.Layout does with its own slices. Row treats Flex children specially, sharing leftover
 * width by factor after sizing the other children.
 */
namespace QuavaRix.Printing.Layout;

public sealed class Box : Widget
{
    public Widget? Child { get; init; }
    public EdgeInsets Padding { get; init; }
    public EdgeInsets Margin { get; init; }
    public Rgba? Color { get; init; }
    public IReadOnlyList<Rgba>? Gradient { get; init; }
    public GradientDirection GradientDirection { get; init; }
    public Rgba? BorderColor { get; init; }
    public double BorderWidth { get; init; } = 1;
    public double Radius { get; init; }
    public bool Circle { get; init; }
    public Rgba? Shadow { get; init; }
    public double? Width { get; init; }
    public double? Height { get; init; }
    public Alignment? Align { get; init; }
    /// <summary>
    /// Margins are removed before anything is measured, and padding is removed again for the child.
    /// With an explicit Width the box width is clamped into the constraints, e.g. range 0..200 with
    /// Width 300 gives 200, and with horizontal padding 10 the child gets 190. A tight width is
    /// used unless Align is set, in which case it is loose so the child can be narrower and then be
    /// positioned.
    /// </summary>
    public override Laid Layout(Constraints constraints)
    {
        var constrained = constraints.Deflate(Margin.Horizontal);
        double boxWidth; Constraints childConstraints;
        if (Width is { } explicitWidth) { boxWidth = Math.Max(constrained.MinWidth, Math.Min(constrained.MaxWidth, explicitWidth)); childConstraints = Align is null ? Constraints.Tight(boxWidth - Padding.Horizontal) : Constraints.Loose(boxWidth - Padding.Horizontal); }
        else { boxWidth = 0; childConstraints = Align is null ? constrained.Deflate(Padding.Horizontal) : Constraints.Loose(constrained.MaxWidth - Padding.Horizontal); }
        var child = Child?.Layout(childConstraints);
        // Without Align the box hugs its child plus padding. With Align it hugs only when
        // shrink-wrapping, otherwise it takes the full max width so alignment has room; either
        // result is then clamped.
        if (Width is null) { boxWidth = child is not null && Align is null ? child.Width + Padding.Horizontal : constrained.ShrinkWrap && child is not null ? child.Width + Padding.Horizontal : constrained.MaxWidth; boxWidth = constrained.Constrain(boxWidth); }
        // Only widths are constrained here; height comes from the explicit Height or from the
        // child plus vertical padding.
        var boxHeight = Height ?? ((child?.Height ?? 0) + Padding.Vertical);
        return new Laid(boxWidth + Margin.Horizontal, boxHeight + Margin.Vertical, (canvas, x, y) => {
            var bx = x + Margin.Left; var by = y + Margin.Top;
            PaintDecoration(canvas, bx, by, boxWidth, boxHeight);
            if (child is not null)
            {
                var a = Align ?? Alignment.TopLeft;
                var dx = boxWidth - Padding.Horizontal - child.Width;
                var dy = boxHeight - Padding.Vertical - child.Height;
                // Alignment coordinates map onto the free space as (a + 1) / 2: -1 gives offset 0,
                // 0 centres, 1 pushes to the far edge, e.g. dx 40 with a.X 0 shifts by 20.
                child.Paint(canvas, bx + Padding.Left + dx * (a.X + 1) / 2, by + Padding.Top + dy * (a.Y + 1) / 2);
            }
        });
    }
    private void PaintDecoration(ICanvas canvas, double x, double y, double w, double h)
    {
        if (Circle)
        {
            // The shadow is a slightly shifted, enlarged ellipse drawn first so the shape covers
            // most of it.
            if (Shadow is { } shadow) canvas.Ellipse(x - 1.2, y - .6, w + 2.4, h + 2.4, shadow, null, 0);
            // Circles return here, so gradient, corner radius and the rectangular border never
            // apply to them.
            canvas.Ellipse(x, y, w, h, Color, BorderColor, BorderColor is null ? 0 : BorderWidth); return;
        }
        if (Gradient is { Count: > 0 } colors)
        {
            // LeftToRight runs a horizontal line through the vertical middle; every other
            // direction runs diagonally from top-left to bottom-right.
            var (x1, y1, x2, y2) = GradientDirection == GradientDirection.LeftToRight
                ? (x, y + h / 2, x + w, y + h / 2)
                : (x, y, x + w, y + h);
            canvas.Gradient(x, y, w, h, colors, x1, y1, x2, y2);
        }
        // The solid fill is painted after the gradient, so an opaque Color hides it.
        if (Color is not null) canvas.Rect(x, y, w, h, Color, null, 0, Radius);
        if (BorderColor is { } border && BorderWidth > 0)
        {
            // The stroke is inset by half its width so it stays inside the box, and the radius
            // shrinks by the same amount (never below 0) to follow the outer curve.
            var half = BorderWidth / 2;
            canvas.Rect(x + half, y + half, w - BorderWidth, h - BorderWidth, null, border, BorderWidth, Math.Max(0, Radius - half));
        }
    }
}

public sealed class Pad(EdgeInsets padding, Widget child) : Widget, ISplittable
{
    public override Laid Layout(Constraints constraints)
    {
        var laid = child.Layout(constraints.Deflate(padding.Horizontal));
        return new Laid(laid.Width + padding.Horizontal, laid.Height + padding.Vertical, (canvas, x, y) => laid.Paint(canvas, x + padding.Left, y + padding.Top));
    }
    /// <summary>
    /// A child that cannot split yields one slice. Otherwise top padding goes only on the first
    /// piece and bottom padding only on the last, e.g. three parts with 5/5 padding grow by 5, 0
    /// and 5.
    /// </summary>
    public IReadOnlyList<Laid> Slices(Constraints constraints)
    {
        if (child is not ISplittable splittable) return [Layout(constraints)];
        var parts = splittable.Slices(constraints.Deflate(padding.Horizontal));
        var output = new List<Laid>(parts.Count);
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var top = i == 0 ? padding.Top : 0;
            var bottom = i == parts.Count - 1 ? padding.Bottom : 0;
            output.Add(new Laid(part.Width + padding.Horizontal, part.Height + top + bottom, (canvas, x, y) => part.Paint(canvas, x + padding.Left, y + top)));
        }
        return output;
    }
}

public sealed class Gap(double height = 0, double width = 0) : Widget
{
    /// <summary>
    /// Width is clamped to the constraints but height is taken as given; there is nothing to paint.
    /// </summary>
    public override Laid Layout(Constraints constraints) => new(constraints.Constrain(width), height, null);
}
/// <summary>
/// Flex is a marker read by Row; anywhere else it just lays out its child unchanged.
/// </summary>
public sealed class Flex(Widget child, double flex = 1, bool tight = true) : Widget
{
    public Widget Child { get; } = child;
    public double Factor { get; } = flex;
    public bool Tight { get; } = tight;
    public override Laid Layout(Constraints constraints) => Child.Layout(constraints);
}

public sealed class Row(IReadOnlyList<Widget> children, MainAlign main = MainAlign.Start, CrossAlign cross = CrossAlign.Center) : Widget
{
    /// <summary>
    /// Two passes: non-flex children are measured left to right, each offered only what earlier
    /// ones left, then flex children share the remainder by factor. Example: 300 available, fixed
    /// children 100, factors 1 and 2 give about 66.7 and 133.3.
    /// </summary>
    public override Laid Layout(Constraints constraints)
    {
        double available = constraints.MaxWidth;
        var laid = new Laid[children.Count];
        double fixedWidth = 0, flex = 0;
        for (int i = 0; i < children.Count; i++)
            if (children[i] is Flex f) flex += f.Factor;
            else { laid[i] = children[i].Layout(new(0, Math.Max(0, available - fixedWidth), true)); fixedWidth += laid[i].Width; }
        double flexSpace = Math.Max(0, available - fixedWidth);
        for (int i = 0; i < children.Count; i++)
            if (children[i] is Flex f)
            {
                double share = flex > 0 ? flexSpace * f.Factor / flex : 0;
                laid[i] = f.Layout(f.Tight ? Constraints.Tight(share) : Constraints.Loose(share));
            }
        double totalWidth = laid.Sum(l => l.Width);
        // Any flex child, or a parent that does not shrink-wrap, makes the row take the full
        // available width.
        double width = flex > 0 || !constraints.ShrinkWrap ? available : Math.Min(available, totalWidth);
        width = constraints.Constrain(width);
        double height = laid.Length == 0 ? 0 : laid.Max(l => l.Height);
        double gap = 0, start = 0; double free = Math.Max(0, width - totalWidth);
        // SpaceBetween with a single child falls through and adds no gap. Example: width 300,
        // children 240 wide in total, four children give a gap of 20.
        switch (main) { case MainAlign.SpaceBetween when laid.Length > 1: gap = free / (laid.Length - 1); break; case MainAlign.Center: start = free / 2; break; case MainAlign.End: start = free; break; }
        return new Laid(width, height, (canvas, x, y) => {
            double cx = x + start;
            foreach (var l in laid)
            {
                // Children are aligned against the tallest one; Start and Stretch both fall to the
                // top edge.
                double cy = cross switch { CrossAlign.Center => y + (height - l.Height) / 2, CrossAlign.End => y + height - l.Height, _ => y };
                l.Paint(canvas, cx, cy); cx += l.Width + gap;
            }
        });
    }
}

public sealed class Column(IReadOnlyList<Widget> children, CrossAlign cross = CrossAlign.Center) : Widget, ISplittable
{
    public override Laid Layout(Constraints constraints)
    {
        var (width, laid) = LayoutChildren(constraints);
        double height = laid.Sum(l => l.Height);
        return new Laid(width, height, (canvas, x, y) => {
            double cy = y;
            foreach (var l in laid) { l.Paint(canvas, x + Offset(width, l.Width), cy); cy += l.Height; }
        });
    }
    /// <summary>
    /// Splittable children are only split for Start or Stretch, whose slices need no horizontal
    /// offset and are returned as is. For Center and End, every slice is rewrapped at the widest
    /// slice's width and shifted individually.
    /// </summary>
    public IReadOnlyList<Laid> Slices(Constraints constraints)
    {
        var childConstraints = ChildConstraints(constraints);
        var slices = new List<Laid>();
        foreach (var child in children) if (child is ISplittable splittable && cross is CrossAlign.Start or CrossAlign.Stretch) slices.AddRange(splittable.Slices(childConstraints)); else slices.Add(child.Layout(childConstraints));
        if (cross is CrossAlign.Start or CrossAlign.Stretch) return slices;
        var width = constraints.Constrain(slices.Count == 0 ? 0 : slices.Max(s => s.Width));
        return slices.Select(s => new Laid(width, s.Height, (canvas, x, y) => s.Paint(canvas, x + Offset(width, s.Width), y))).ToList();
    }
    /// <summary>
    /// Stretch forces each child to the exact max width unless the parent shrink-wraps; otherwise
    /// children get a loose range.
    /// </summary>
    private Constraints ChildConstraints(Constraints constraints)
        => cross is CrossAlign.Stretch && !constraints.ShrinkWrap ? Constraints.Tight(constraints.MaxWidth) : new(0, constraints.MaxWidth, constraints.ShrinkWrap);
    private (double Width, List<Laid> Children) LayoutChildren(Constraints constraints)
    {
        var childConstraints = ChildConstraints(constraints);
        var laid = children.Select(c => c.Layout(childConstraints)).ToList();
        // Width matches the child constraint rule: full width when stretching, else the widest
        // child clamped.
        double width = cross == CrossAlign.Stretch && !constraints.ShrinkWrap ? constraints.MaxWidth : constraints.Constrain(laid.Count == 0 ? 0 : laid.Max(l => l.Width));
        return (width, laid);
    }
    private double Offset(double width, double childWidth) => cross switch { CrossAlign.Center => (width - childWidth) / 2, CrossAlign.End => width - childWidth, _ => 0 };
}

/// <summary>
/// A column is either a fixed number of points or a flex factor sharing the space left after fixed
/// columns.
/// </summary>
public abstract record ColumnWidth
{
    public static ColumnWidth Fixed(double points) => new FixedWidth(points);
    public static ColumnWidth Flex(double factor) => new FlexWidth(factor);
    public sealed record FixedWidth(double Points) : ColumnWidth;
    public sealed record FlexWidth(double Factor) : ColumnWidth;
}
public sealed record TableRow(IReadOnlyList<Widget> Cells, Rgba? Background = null);

public sealed class Table : Widget, ISplittable
{
    private IReadOnlyList<ColumnWidth> columns; private TableBorder border; private Rgba? borderColor; private double borderWidth;
    public Table(IReadOnlyList<ColumnWidth> columns, IReadOnlyList<TableRow> rows, TableBorder border = TableBorder.None, Rgba? borderColor = null, double borderWidth = .5)
    { this.columns = columns; this.border = border; this.borderColor = borderColor; this.borderWidth = borderWidth; Rows = rows; }
    public IReadOnlyList<TableRow> Rows { get; }
    /// <summary>
    /// The table is its row slices stacked; with no rows the width falls back to the max width.
    /// </summary>
    public override Laid Layout(Constraints constraints)
    { var slices = Slices(constraints); return new Laid(slices.Count == 0 ? constraints.MaxWidth : slices[0].Width, slices.Sum(r => r.Height), (canvas,x,y)=>{double oy=y; foreach(var r in slices){r.Paint(canvas,x,oy);oy+=r.Height;}}); }
    /// <summary>
    /// Each row becomes one slice spanning the full max width. Every cell is laid out tight to its
    /// column width, missing cells become zero-height placeholders, and row height is the tallest
    /// cell.
    /// </summary>
    public IReadOnlyList<Laid> Slices(Constraints constraints)
    {
        double width = constraints.MaxWidth; var widths = Widths(width); var color=borderColor??Rgba.Black; var output=new List<Laid>(Rows.Count);
        foreach(var tableRow in Rows)
        {
            var cells=new List<Laid>(widths.Length);
            for(int i=0;i<widths.Length;i++){ var cell=i<tableRow.Cells.Count?tableRow.Cells[i]:null; cells.Add(cell?.Layout(Constraints.Tight(widths[i]))??new Laid(widths[i],0,null)); }
            var height=cells.Count==0?0:cells.Max(c=>c.Height); var bg=tableRow.Background;
            // Paint order matters: background first, then each cell followed by its outline in All
            // mode; HorizontalInsideAndBottom draws one line under the row instead.
            output.Add(new Laid(width,height,(canvas,x,y)=>{ if(bg is not null)canvas.Rect(x,y,width,height,bg,null,0,0); double cx=x; for(int i=0;i<cells.Count;i++){cells[i].Paint(canvas,cx,y); if(border==TableBorder.All)canvas.Rect(cx,y,widths[i],height,null,color,borderWidth,0);cx+=widths[i];} if(border==TableBorder.HorizontalInsideAndBottom)canvas.Line(x,y+height,x+width,y+height,color,borderWidth);}));
        }
        return output;
    }
    /// <summary>
    /// Fixed columns keep their points and flex columns split what remains, e.g. total 500, fixed
    /// 100, factors 1 and 3 give 100 and 300; fixed columns are not shrunk when they exceed the
    /// total.
    /// </summary>
    private double[] Widths(double total)
    { double fixedSum=columns.OfType<ColumnWidth.FixedWidth>().Sum(f=>f.Points); double flexSum=columns.OfType<ColumnWidth.FlexWidth>().Sum(f=>f.Factor); double free=Math.Max(0,total-fixedSum); return columns.Select(c=>c is ColumnWidth.FixedWidth f?f.Points:c is ColumnWidth.FlexWidth g?(flexSum>0?free*g.Factor/flexSum:0):0).ToArray(); }
}
