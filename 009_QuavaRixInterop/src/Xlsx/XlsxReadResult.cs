using QuavaRix.Core;
using System.Globalization;

namespace QuavaRix.Interop.Xlsx;

/// <summary>A typed number.</summary>
public sealed record DoubleValue(double Value) : ExcelValue
{
    public override string ToString() => Value.ToDartString();
}

/// <summary>A typed boolean.</summary>
public sealed record BoolValue(bool Value) : ExcelValue
{
    /// <summary>
    /// Lowercase on purpose, because bool.ToString() would give "True" or "False".
    /// </summary>
    public override string ToString() => Value ? "true" : "false";
}

/// <summary>A calendar date with no time part, printed as ISO midnight with a <c>Z</c>.</summary>
public sealed record DateValue(int Year, int Month, int Day) : ExcelValue
{
    /// <summary>
    /// The DateTime constructor throws ArgumentOutOfRangeException on an impossible date, such as
    /// month 0 or day 31 in a 30-day month. The invariant culture keeps the separators fixed. The
    /// trailing Z is literal text, with no time-zone conversion.
    /// </summary>
    public override string ToString() =>
        new DateTime(Year, Month, Day).ToString("yyyy-MM-dd'T'00:00:00.000'Z'", CultureInfo.InvariantCulture);
}

/// <summary>A date with a time part.</summary>
public sealed record DateTimeValue(DateTime Value) : ExcelValue
{
    /// <summary>
    /// The Z is appended whatever the DateTime's Kind is.
    /// </summary>
    public override string ToString() => Value.ToIso() + "Z";
}

/// <summary>A time-of-day with no date part. <c>ToString()</c> is zero-padded <c>HH:MM:SS</c>.</summary>
public sealed record TimeValue(int Hour, int Minute, int Second) : ExcelValue
{
    /// <summary>
    /// No range check is done. 7, 5, 9 prints "07:05:09", while values above 99 print wider.
    /// </summary>
    public override string ToString() => $"{Hour:00}:{Minute:00}:{Second:00}";
}

/// <summary>A formula cell.</summary>
public sealed record FormulaValue(string Formula) : ExcelValue
{
    /// <summary>The formula text, verbatim.</summary>
    public override string ToString() => Formula;
}

/// <summary>The style a cell was read with: number format, font, fill and alignment.</summary>
public sealed record CellLook(
    int NumFmtId,
    string NumFormatCode,
    bool Bold,
    bool Italic,
    double? FontSize,
    string FontColor,
    string Fill,
    string Horizontal,
    bool Wrap,
    bool QuotePrefix,
    bool FillMissing = false);

/// <summary>One cell's value plus its style.</summary>
public sealed record ReadCell(ExcelValue Value, CellLook Look);

/// <summary>One sheet off disk: its rows of cells in document order plus the
/// declared column widths.</summary>
public sealed record ReadSheet(
    string Name,
    IReadOnlyList<IReadOnlyList<ReadCell>> Rows,
    IReadOnlyDictionary<int, double> ColumnWidths);
