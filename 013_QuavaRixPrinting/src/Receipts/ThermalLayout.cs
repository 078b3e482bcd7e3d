/*
 * Turns a receipt's block list into a roll-paper print job. Layout maps each block through Widget
 * to one widget, stacks the results in a stretched Column, and hands that column to Paginator.Roll
 * with the 72mm template. Widget chooses a helper by block type. The receipt's right-to-left flag
 * is read once and passed down, and the helpers mirror column order and side alignment from it.
 * Barcodes are drawn by the nested BarcodeBars widget from Code128 modules, while QR blocks fall
 * back to printed payload text.
 */
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Receipts;

/// <summary>The roll-paper layout: each receipt block becomes a single widget stacked onto a
/// roll-width page. Barcodes are drawn as vector bars; QR blocks are printed as their payload text.</summary>
public static class ThermalLayout
{
    /// <summary>The roll page: 72mm wide, unbounded height (paginated to the roll),
    /// small margins.</summary>
    public static PageTemplate Template { get; } = new()
    {
        Width = Units.Mm(72),
        Height = double.PositiveInfinity,
        Margin = new EdgeInsets(Units.Mm(3), Units.Mm(3), Units.Mm(3), Units.Mm(2)),
    };

    public static PrintDocument Layout(ReceiptDocument receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Read once here so that every block, including table header rules rendered back through
        // Widget, uses the same direction.
        var rtl = receipt.RightToLeft;
        var column = new Column(
            receipt.Blocks.Select(b => Widget(b, rtl)).ToList(),
            CrossAlign.Stretch);
        return Paginator.Roll(receipt.JobName, Template, column);
    }

    /// <summary>
    /// Text is black unless a color is given. Bold only switches between the regular and bold faces.
    /// </summary>
    private static TextStyle Style(double size, bool bold, double letterSpacing = 0, Rgba? color = null) =>
        new(size, bold ? FontFace.Bold : FontFace.Regular, color ?? Rgba.Black, letterSpacing);

    /// <summary>
    /// For example, Right on an RTL receipt yields TextAlign.Left, and any value other than Center
    /// or Right falls to the start side.
    /// </summary>
    private static TextAlign Align(ReceiptAlign a, bool rtl = false) => a switch
    {
        // Left/Right are visual, so a RTL receipt's block-level side alignment mirrors.
        ReceiptAlign.Center => TextAlign.Center,
        ReceiptAlign.Right => rtl ? TextAlign.Left : TextAlign.Right,
        _ => rtl ? TextAlign.Right : TextAlign.Left,
    };

    /// <summary>
    /// The start edge is where reading begins: right for RTL, left otherwise.
    /// </summary>
    private static TextAlign Start(bool rtl) => rtl ? TextAlign.Right : TextAlign.Left;

    /// <summary>Orders columns for a row: reversed in RTL so the first column sits at the right
    /// (the "start" edge) and values stay flush against the opposite (left) edge.</summary>
    private static List<Widget> Ordered(bool rtl, params Widget[] children) =>
        rtl ? children.Reverse().ToList() : children.ToList();

    /// <summary>
    /// Filled is tested before Outlined, so a banner with both flags set gets the filled style. For
    /// signatures in RTL, the Left and Right labels are swapped because Signatures always places
    /// Left first. Block types not listed become a zero-height Gap instead of throwing.
    /// </summary>
    private static Widget Widget(ReceiptBlock block, bool rtl) => block switch
    {
        TextBlock t => new Text(t.Text, Style(t.Size, t.Bold, t.LetterSpacing), Align(t.Align, rtl), t.MaxLines),
        PairBlock p => Pair(p, rtl),
        RuleBlock r => new Box { Height = r.Thickness, Color = Rgba.Black, Margin = EdgeInsets.Symmetric(0, r.Margin) },
        BannerBlock b when b.Filled => new Box
        {
            Padding = EdgeInsets.Symmetric(0, 3),
            Color = Rgba.Black,
            Child = new Text(b.Text, Style(b.Size, true, b.LetterSpacing, Rgba.White), TextAlign.Center),
        },
        BannerBlock b when b.Outlined => new Box
        {
            Padding = EdgeInsets.Symmetric(0, 2),
            BorderColor = Rgba.Black,
            BorderWidth = 0.8,
            Child = new Text(b.Text, Style(b.Size, true, b.LetterSpacing), TextAlign.Center),
        },
        BannerBlock b => new Pad(EdgeInsets.Symmetric(0, 2), new Text(b.Text, Style(b.Size, true, b.LetterSpacing), TextAlign.Center)),
        SpaceBlock s => new Gap(s.Height),
        TableBlock t => Table(t, rtl),
        SignatureBlock s => Signatures(rtl ? s with { Left = s.Right, Right = s.Left } : s),
        BarcodeBlock b => Barcode(b),
        QrBlock q => new Text($"[QR] {q.Payload}", Style(8, false), TextAlign.Center),
        _ => new Gap(0),
    };

    private static Widget Pair(PairBlock p, bool rtl)
    {
        var startAlign = Start(rtl);
        // The end edge is opposite the start edge and holds values flush against the far side.
        var endAlign = rtl ? TextAlign.Left : TextAlign.Right;
        var label = new Text(p.Label, Style(p.LabelSize, p.LabelBold), startAlign, p.LabelMaxLines);
        var cross = p.CenterVertically ? CrossAlign.Center : CrossAlign.Start;
        // ExpandLabel gives the label a loose flex share and leaves the value at its natural
        // width. LabelColumn pins the label to LabelWidth and lets the value flex. The default
        // keeps the label at its natural width with a 6-unit gap, and the value tightly fills the
        // rest, aligned to the end edge.
        Widget row = p.Layout switch
        {
            PairLayout.ExpandLabel => new Row(Ordered(rtl,
                new Flex(label, 1, tight: false),
                new Text(p.Value, Style(p.ValueSize, p.ValueBold), TextAlign.Left, p.ValueMaxLines)), MainAlign.Start, cross),
            PairLayout.LabelColumn => new Row(Ordered(rtl,
                new Box { Width = p.LabelWidth, Child = label },
                new Flex(new Text(p.Value, Style(p.ValueSize, p.ValueBold), startAlign, p.ValueMaxLines), 1, tight: false)), MainAlign.Start, cross),
            _ => new Row(Ordered(rtl,
                label,
                new Gap(width: 6),
                new Flex(new Text(p.Value, Style(p.ValueSize, p.ValueBold), endAlign, p.ValueMaxLines), 1, tight: true)), MainAlign.SpaceBetween, cross),
        };
        // The Pad wrapper is added only when there is padding to apply.
        return (p.PadTop > 0 || p.PadBottom > 0)
            ? new Pad(EdgeInsets.Only(0, p.PadTop, 0, p.PadBottom), row)
            : row;
    }

    private static Widget Table(TableBlock t, bool rtl)
    {
        var headerCells = t.Columns.Select(c => ColumnFor(c, new Text(c.Header, Style(t.HeaderSize, true), Align(c.Align, rtl)))).ToList();
        // The header cells are reversed in RTL, matching the reversal of the body cells so that
        // headers stay above their columns.
        var header = new List<Widget> { new Row(rtl ? Enumerable.Reverse(headerCells).ToList() : headerCells, MainAlign.Start, CrossAlign.Center) };
        // The header rule goes back through Widget, so any block type can serve as the rule.
        if (t.HeaderRule is { } headerRule) header.Add(Widget(headerRule, rtl));
        if (t.HeaderGap > 0) header.Add(new Gap(t.HeaderGap));

        var rows = new List<Widget>();
        foreach (var row in t.Rows)
        {
            var cells = new List<Widget>();
            for (var i = 0; i < t.Columns.Count; i++)
            {
                // Short rows are padded with empty cells at header size, so every row has exactly
                // Columns.Count cells. For example, with 3 columns and a 2-cell row, the third
                // cell is blank. Cells beyond the column count are dropped.
                var cell = i < row.Cells.Count ? row.Cells[i] : new ReceiptCell(string.Empty, t.HeaderSize);
                cells.Add(ColumnFor(t.Columns[i], new Text(cell.Text, Style(cell.Size, cell.Bold), Align(t.Columns[i].Align, rtl), cell.MaxLines)));
            }

            // The row is reversed only after it is built, so index i still pairs each cell with
            // t.Columns[i] and its width.
            if (rtl) cells.Reverse();
            var children = new List<Widget> { new Row(cells, MainAlign.Start, t.CenterRowsVertically ? CrossAlign.Center : CrossAlign.Start) };
            children.AddRange(row.SubLines.Select(s => (Widget)new Text(s.Text, Style(s.Size, s.Bold), Start(rtl))));
            // In RTL, sub-lines hug the end of the cross axis so they line up under the right-hand
            // first column.
            var w = new Column(children, rtl ? CrossAlign.End : CrossAlign.Start);
            rows.Add(t.RowPadBottom > 0
                ? new Pad(EdgeInsets.Only(0, 0, 0, t.RowPadBottom), w)
                : w);
        }

        // The header always precedes the rows, and Stretch gives each row the full table width for
        // its flex cells.
        return new Column(header.Concat(rows).ToList(), CrossAlign.Stretch);
    }

    /// <summary>A table cell's content, sized by its column width: a fixed-width cell gets a <see cref="Box"/>
    /// naming that width; a column with no width claims a flexible share of whatever is left.</summary>
    internal static Widget ColumnFor(ReceiptColumn column, Widget content) => column.Width is { } width
        ? new Box { Width = width, Child = content }
        : new Flex(content, 1, tight: false);

    private static Widget Signatures(SignatureBlock s)
    {
        // The wide style leaves 16 units of blank signing space above a 0.5 rule, and the rule
        // spans the flex share it is placed in.
        Widget Line(string label) => new Column(new List<Widget>
        {
            new Gap(16),
            new Box { Height = 0.5, Color = Rgba.Black },
            new Gap(2),
            new Text(label, Style(8, false), TextAlign.Left),
        }, CrossAlign.Center);
        // The short style uses a fixed 70-unit rule. The cross alignment pushes the two labels to
        // opposite edges.
        Widget Short(string label, CrossAlign cross) => new Column(new List<Widget>
        {
            new Box { Width = 70, Height = 0.6, Color = Rgba.Black },
            new Gap(2),
            new Text(label, Style(8, false), TextAlign.Left),
        }, cross);

        return s.Style == SignatureStyle.Wide
            ? new Row(new List<Widget> { new Flex(Line(s.Left), 1, tight: false), new Gap(width: 10), new Flex(Line(s.Right), 1, tight: false) }, MainAlign.Start, CrossAlign.Center)
            : new Row(new List<Widget> { Short(s.Left, CrossAlign.Start), Short(s.Right, CrossAlign.End) }, MainAlign.SpaceBetween, CrossAlign.Center);
    }

    private static Widget Barcode(BarcodeBlock b)
    {
        // The module array is one flag per bar-width slot, and a true flag means a dark bar.
        var modules = Code128.Modules(b.Payload);
        return new Column(new List<Widget>
        {
            new BarcodeBars(modules, b.Height),
            b.ShowText ? new Text(b.Payload, Style(8, false), TextAlign.Center) : new Gap(0),
        }, CrossAlign.Stretch);
    }

    /// <summary>Draws the Code128 modules of a barcode, centred with a small quiet zone.</summary>
    private sealed class BarcodeBars(bool[] modules, double height) : Widget
    {
        public override Laid Layout(Constraints constraints)
        {
            var width = constraints.MaxWidth;
            // Dividing by modules plus 20 reserves about 10 modules of quiet zone on each side,
            // and the module width is capped at 1. For example, a width of 100 with 91 modules
            // gives about 0.9, for a total of about 82, leaving about 9 on each side.
            var module = Math.Min(1, width / (modules.Length + 20));
            var total = module * modules.Length;
            // The widget claims the full available width at the fixed height, whatever the bar
            // total is.
            return new Laid(width, height, (canvas, x, y) =>
            {
                // This offset centres the bars inside the claimed width, and only true modules
                // paint a rectangle.
                var left = x + (width - total) / 2;
                for (var i = 0; i < modules.Length; i++)
                    if (modules[i])
                        canvas.Rect(left + i * module, y, module, height, Rgba.Black);
            });
        }
    }
}
