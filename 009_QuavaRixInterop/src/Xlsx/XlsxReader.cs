using System.IO.Compression;
using ClosedXML.Excel;

namespace QuavaRix.Interop.Xlsx;

/// <summary>
/// Reads an .xlsx into <see cref="ReadSheet"/>s. The file format is ClosedXML's work; this
/// class keeps to the <see cref="XlsxLimits"/> and turns each cell into an <see cref="ExcelValue"/>.
/// </summary>
public static class XlsxReader
{
    /// <summary>
    /// Row <c>r</c> of a sheet is <c>Rows[r]</c> (sheet row r + 1), so empty rows stay in place;
    /// within a row an empty position before the last used cell is null.
    /// </summary>
    /// <exception cref="XlsxTooLargeException">The file passes one of <paramref name="limits"/>.</exception>
    /// <exception cref="XlsxReadException">The bytes are not a readable workbook.</exception>
    public static IReadOnlyList<ReadSheet> Read(byte[] bytes, XlsxLimits limits)
    {
        CheckParts(bytes, limits);
        XLWorkbook book;
        try
        {
            book = new XLWorkbook(new MemoryStream(bytes, writable: false));
        }
        catch (Exception e)
        {
            throw new XlsxReadException("The file is not a readable .xlsx workbook.", e);
        }

        using (book)
        {
            var sheets = new List<ReadSheet>();
            foreach (var ws in book.Worksheets)
            {
                sheets.Add(ReadOne(ws, limits));
                if (limits.FirstSheetOnly) break;
            }
            return sheets;
        }
    }

    /// <summary>The declared unpacked size of each part, before anything is unpacked.</summary>
    private static void CheckParts(byte[] bytes, XlsxLimits limits)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
            long total = 0;
            foreach (var entry in zip.Entries)
            {
                total += entry.Length;
                if (entry.Length > limits.MaxPartBytes || total > limits.MaxTotalBytes)
                    throw new XlsxTooLargeException(limits.TooLargeMessage);
            }
        }
        catch (InvalidDataException e)
        {
            throw new XlsxReadException("The file is not a zip package.", e);
        }
    }

    private static ReadSheet ReadOne(IXLWorksheet ws, XlsxLimits limits)
    {
        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var lastColumn = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
        limits.CheckShape(lastRow, lastColumn);

        var rows = new List<List<ReadCell>>(lastRow);
        for (var r = 0; r < lastRow; r++) rows.Add(new List<ReadCell>());
        foreach (var cell in ws.CellsUsed())
        {
            var row = rows[cell.Address.RowNumber - 1];
            var column = cell.Address.ColumnNumber - 1;
            while (row.Count < column) row.Add(null!);
            row.Add(new ReadCell(ValueOf(cell), LookOf(cell.Style)));
        }

        var widths = new Dictionary<int, double>();
        foreach (var column in ws.ColumnsUsed(XLCellsUsedOptions.All))
            if (column.Width != ws.ColumnWidth) widths[column.ColumnNumber() - 1] = column.Width;
        return new ReadSheet(ws.Name, rows, widths);
    }

    private static ExcelValue ValueOf(IXLCell cell)
    {
        if (cell.HasFormula) return new FormulaValue(cell.FormulaA1);
        var value = cell.Value;
        switch (value.Type)
        {
            case XLDataType.Boolean:
                return new BoolValue(value.GetBoolean());
            case XLDataType.Number:
                // A whole number is an integer, as the sheet's own text ("5", not "5.0") writes it.
                var n = value.GetNumber();
                return n == Math.Floor(n) && Math.Abs(n) < 9.2e18 ? new IntValue((long)n) : new DoubleValue(n);
            case XLDataType.DateTime:
                var at = value.GetDateTime();
                return at.TimeOfDay == TimeSpan.Zero ? new DateValue(at.Year, at.Month, at.Day) : new DateTimeValue(at);
            case XLDataType.TimeSpan:
                var span = value.GetTimeSpan();
                return new TimeValue((int)span.TotalHours, span.Minutes, span.Seconds);
            case XLDataType.Text:
                return new TextValue(value.GetText());
            default:
                // An error such as #N/A comes back as its text.
                return new TextValue(value.ToString());
        }
    }

    private static CellLook LookOf(IXLStyle style) => new(
        style.NumberFormat.NumberFormatId < 0 ? 0 : style.NumberFormat.NumberFormatId,
        style.NumberFormat.Format ?? string.Empty,
        style.Font.Bold,
        style.Font.Italic,
        style.Font.FontSize,
        Rgb(style.Font.FontColor),
        style.Fill.PatternType == XLFillPatternValues.None ? string.Empty : Rgb(style.Fill.BackgroundColor),
        style.Alignment.Horizontal == XLAlignmentHorizontalValues.General
            ? string.Empty
            : style.Alignment.Horizontal.ToString().ToLowerInvariant(),
        style.Alignment.WrapText,
        style.IncludeQuotePrefix);

    /// <summary>6-digit RGB, as <see cref="XlsxStyle"/> names colours; empty for a theme or indexed colour.</summary>
    private static string Rgb(XLColor color) =>
        color.HasValue && color.ColorType == XLColorType.Color
            ? $"{color.Color.R:X2}{color.Color.G:X2}{color.Color.B:X2}"
            : string.Empty;
}
