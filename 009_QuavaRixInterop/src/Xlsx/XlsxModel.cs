using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaRix.Interop.Xlsx;

/// <summary>Fichero de Excel ilegible (no es un xlsx válido).</summary>
public class XlsxReadException : Exception
{
    public XlsxReadException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>El fichero no se lee porque superaría un límite de memoria (DoS por descompresión).</summary>
public sealed class XlsxTooLargeException : XlsxReadException
{
    public XlsxTooLargeException(string message) : base(message) { }
}

/// <summary>
/// Topes de lectura y escritura. <see cref="Default"/> es para los libros
/// propios del programa. <see cref="Import"/> es para xlsx que llegan de
/// FUERA: más pequeño, y con <c>FirstSheetOnly</c> se para en la primera hoja.
/// </summary>
public sealed record XlsxLimits(
    long MaxPartBytes, long MaxTotalBytes, int MaxRows, int MaxColumns, long MaxCells, bool FirstSheetOnly = false)
{
    /// <summary>
    /// The part cap is 64 MB and the total across parts is 160 MB. The row and column caps equal
    /// Excel's own sheet size.
    /// </summary>
    public static readonly XlsxLimits Default =
        new(MaxPartBytes: 64L << 20, MaxTotalBytes: 160L << 20, MaxRows: 1_048_576, MaxColumns: 16_384, MaxCells: 8_000_000L);

    public static readonly XlsxLimits Import =
        new(MaxPartBytes: 16L << 20, MaxTotalBytes: 24L << 20, MaxRows: 100_000, MaxColumns: 256, MaxCells: 2_000_000L, FirstSheetOnly: true);

    /// <summary>
    /// Shifting by 20 turns bytes into whole MB: 64 for Default and 16 for Import.
    /// </summary>
    public string TooLargeMessage =>
        $"This Excel file is too large to read here: it unpacks to more than {MaxPartBytes >> 20} MB. Import at most 20,000 rows at a time.";

    internal void CheckShape(int rows, int columns)
    {
        if (rows > MaxRows)
            throw new XlsxTooLargeException(
                $"The sheet reaches row {rows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}, past the {MaxRows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} that can be read. " +
                "Delete the empty rows below your data (or copy the data to a new sheet) and try again.");
        if (columns > MaxColumns)
            throw new XlsxTooLargeException(
                $"The sheet reaches column {columns.ToString(System.Globalization.CultureInfo.InvariantCulture)}, past the {MaxColumns.ToString(System.Globalization.CultureInfo.InvariantCulture)} that can be read. " +
                "Delete the empty columns to the right of your data and try again.");
        // Multiplies in long because rows times columns can pass int.MaxValue: 1,048,576 × 16,384
        // is about 17.2 billion. The cell cap can fail even when both sides pass, e.g. 100,000 ×
        // 256 = 25.6 million against Import's 2 million.
        if ((long)rows * columns > MaxCells)
            throw new XlsxTooLargeException(
                $"The sheet is {rows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} rows by {columns.ToString(System.Globalization.CultureInfo.InvariantCulture)} columns, more than can be read at once. " +
                "Delete the empty rows and columns around your data, or import it in parts.");
    }
}

/// <summary>
/// Formato de celda: fuente, relleno, alineación y formato numérico.
/// </summary>
public sealed record XlsxStyle
{
    public static readonly XlsxStyle General = new();

    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public int? FontSize { get; init; }
    /// <summary>RGB hexadecimal de 6 dígitos, p. ej. "FF0000".</summary>
    public string? FontColor { get; init; }
    /// <summary>RGB hexadecimal de 6 dígitos.</summary>
    public string? Fill { get; init; }
    public XlsxAlign Align { get; init; }
    public bool Wrap { get; init; }
    /// <summary>0 = general; 1 = "0"; 2 = "0.00".</summary>
    public int NumFmtId { get; init; }
    /// <summary>
    /// El valor es TEXTO y así debe guardarse y volver como texto (prefijo
    /// <c>'</c> en Excel), aunque parezca un número.
    /// </summary>
    public bool QuotePrefix { get; init; }

    /// <summary>El código mínimo con el que un número de este tipo se ve bien en Calc.</summary>
    public static XlsxStyle DefaultFor(object? value) => value switch
    {
        long or int => new XlsxStyle { NumFmtId = 1 },
        double => new XlsxStyle { NumFmtId = 2 },
        _ => General,
    };
}

public sealed record XlsxCell(object? Value, XlsxStyle Style);

/// <summary>Hoja de cálculo con valores tipados (sin fórmulas) y estilo por celda.</summary>
public sealed class XlsxSheet
{
    private readonly SortedDictionary<int, SortedDictionary<int, XlsxCell>> _rows = new();

    public XlsxSheet(string name)
    {
        Name = name;
        ColumnWidths = new SortedDictionary<int, double>();
    }

    public string Name { get; }
    /// <summary>ancho en caracteres por columna (0-based), como el atributo "width" de &lt;col&gt;</summary>
    public SortedDictionary<int, double> ColumnWidths { get; }
    /// <summary>
    /// This is the highest used row index plus one, not the number of rows. If only row 10 is set
    /// it returns 11, so gaps count.
    /// </summary>
    public int MaxRows => _rows.Count == 0 ? 0 : _rows.Keys.Max() + 1;

    /// <summary>
    /// The sorted dictionaries yield cells row by row, and by column within each row.
    /// </summary>
    public IEnumerable<(int Row, int Column, XlsxCell Cell)> Cells =>
        _rows.SelectMany(r => r.Value.Select(c => (r.Key, c.Key, c.Value)));

    public XlsxCell? this[int row, int column] =>
        _rows.TryGetValue(row, out var r) && r.TryGetValue(column, out var c) ? c : null;

    public void Set(int row, int column, object? value)
    {
        var v = Normalise(value);
        // Set replaces any earlier style with the type default. Call Style after Set, not before.
        Put(row, column, new XlsxCell(v, XlsxStyle.DefaultFor(v)));
    }

    public void Style(int row, int column, XlsxStyle style)
    {
        // Styling an empty position creates a cell holding an empty string. An existing value is
        // kept and only its style is replaced.
        var current = this[row, column] ?? new XlsxCell(string.Empty, XlsxStyle.General);
        Put(row, column, current with { Style = style });
    }

    public int AppendRow(params object?[] values)
    {
        // Appends after the highest used row, so on a sparse sheet the new row follows the last
        // one and never fills a gap.
        var row = MaxRows;
        for (var c = 0; c < values.Length; c++) Set(row, c, values[c]);
        return row;
    }

    private void Put(int row, int column, XlsxCell cell)
    {
        // A row's column map is created on its first write, so empty rows take no entry.
        if (!_rows.TryGetValue(row, out var cells)) _rows[row] = cells = new SortedDictionary<int, XlsxCell>();
        cells[column] = cell;
    }

    /// <summary>
    /// An int becomes a long here, so DefaultFor and readers only ever see long, double, bool,
    /// string or null.
    /// </summary>
    private static object? Normalise(object? value) => value switch
    {
        null => null,
        int i => (long)i,
        long or double or bool or string => value,
        decimal d => throw new ArgumentException($"Convert decimals with Dec.ToReal before writing ({d})."),
        _ => throw new ArgumentException($"Unsupported cell value type {value!.GetType().Name}."),
    };
}

public sealed class XlsxWorkbook
{
    public List<XlsxSheet> Sheets { get; } = new();

    public XlsxSheet AddSheet(string name)
    {
        var sheet = new XlsxSheet(name);
        Sheets.Add(sheet);
        return sheet;
    }
}
