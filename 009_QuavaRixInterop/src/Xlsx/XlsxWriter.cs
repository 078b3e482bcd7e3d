using ClosedXML.Excel;

namespace QuavaRix.Interop.Xlsx;

/// <summary>
/// Saves an <see cref="XlsxWorkbook"/> as .xlsx through ClosedXML: typed values (never
/// formulas), each cell's <see cref="XlsxStyle"/> and the column widths.
/// </summary>
public static class XlsxWriter
{
    public static void Save(XlsxWorkbook workbook, string path)
    {
        using var book = new XLWorkbook();
        foreach (var sheet in workbook.Sheets)
        {
            var ws = book.Worksheets.Add(sheet.Name);
            foreach (var (column, width) in sheet.ColumnWidths)
                ws.Column(column + 1).Width = width;
            foreach (var (row, column, cell) in sheet.Cells)
            {
                var target = ws.Cell(row + 1, column + 1);
                // A string is stored as text, never a formula. ClosedXML takes a leading "'" as Excel
                // takes typed text: the quote prefix, the rest kept as text. So text that starts like
                // a formula (SpreadsheetText.Safe), or with an apostrophe of its own, gets one.
                target.Value = cell.Value switch
                {
                    long l => l,
                    double d => d,
                    bool b => b,
                    string s => s.StartsWith('\'') ? "'" + s : SpreadsheetText.Safe(s),
                    _ => Blank.Value,
                };
                Apply(target.Style, cell.Style);
            }
        }
        book.SaveAs(path);
    }

    private static void Apply(IXLStyle target, XlsxStyle style)
    {
        target.Font.Bold = style.Bold;
        target.Font.Italic = style.Italic;
        if (style.FontSize is { } size) target.Font.FontSize = size;
        if (style.FontColor is { } color) target.Font.FontColor = XLColor.FromHtml("#" + color);
        if (style.Fill is { } fill)
        {
            target.Fill.PatternType = XLFillPatternValues.Solid;
            target.Fill.BackgroundColor = XLColor.FromHtml("#" + fill);
        }
        // Left is the default (an unset horizontal alignment), so it writes nothing.
        if (style.Align == XlsxAlign.Center) target.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        if (style.Align == XlsxAlign.Right) target.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        target.Alignment.WrapText = style.Wrap;
        target.NumberFormat.NumberFormatId = style.NumFmtId;
        if (style.QuotePrefix) target.IncludeQuotePrefix = true;
    }
}
