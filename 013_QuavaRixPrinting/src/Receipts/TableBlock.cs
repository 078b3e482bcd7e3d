namespace QuavaRix.Printing.Receipts;

/// <summary>
/// A grid of columns — an items table, or a key/value totals table.
/// </summary>
public sealed record TableBlock(IReadOnlyList<ReceiptColumn> Columns, double HeaderSize, IReadOnlyList<ReceiptRow> Rows) : ReceiptBlock
{
    /// <summary>A rule under the header row; null leaves the header unruled.</summary>
    public RuleBlock? HeaderRule { get; init; }

    /// <summary>Space between a header rule and the first row.</summary>
    public double HeaderGap { get; init; }

    /// <summary>Space after each row.</summary>
    public double RowPadBottom { get; init; }

    /// <summary>Centre a short cell's text against the row's tallest cell.</summary>
    public bool CenterRowsVertically { get; init; }

    /// <summary>
    /// Lists the table as text lines, in print order: one HEAD line, the header rule's own lines
    /// when set, then each row as ROW followed by a SUB line per sub-line. Rows and sub-lines keep
    /// their list order.
    /// </summary>
    public override IEnumerable<string> Describe()
    {
        yield return "HEAD " + string.Join(" | ", Columns.Select(c => c.Header));
        // A null rule adds no lines, so the HEAD line is followed straight by the first ROW.
        if (HeaderRule is { } rule)
            foreach (var l in rule.Describe()) yield return l;
        foreach (var row in Rows)
        {
            // Cells are joined with " | ", so a row with no cells yields just "ROW ".
            yield return "ROW " + string.Join(" | ", row.Cells.Select(c => c.Text));
            foreach (var sub in row.SubLines) yield return "SUB " + sub.Text;
        }
    }
}
