using System.Globalization;
using System.Text.RegularExpressions;
using QuavaRix.Core;
using QuavaRix.Interop.Xlsx;

namespace QuavaRix.Interop.Import;

/// <summary>
/// A worksheet as the importers see it: every row keyed by its header, normalised,
/// whatever its case, spacing or punctuation.
/// </summary>
/// <param name="RowNumbers">The real 1-based row each datum row came from, so an importer
/// can say “row 14”, which is what the workbook shows.</param>
/// <param name="LeadCells">The text of each datum row's first cell, so the section rows a
/// report cut into a sheet can be recognised.</param>
/// <remarks>
/// <see cref="Headings"/> keeps the header's text separately from <see cref="Keys"/>, so the
/// heading can be reported as it was written, not as a normalised key.
/// </remarks>
public sealed record SheetData(
    IReadOnlyList<string> Headings,
    IReadOnlyList<string> Keys,
    IReadOnlyList<IReadOnlyDictionary<string, ExcelValue>> Rows,
    IReadOnlyList<int> RowNumbers,
    string? Error = null,
    IReadOnlyList<string?>? LeadCells = null)
{
    /// <summary>
    /// A datum row's first cell as text — null for an empty cell, an index past the end
    /// of the list, or a sheet that has no lead cells.
    /// </summary>
    public string? LeadCell(int index) =>
        LeadCells is { } cells && index < cells.Count ? cells[index] : null;

    /// <summary>True when the sheet could not be read. <see cref="Rows"/> may be empty either way.</summary>
    public bool HasError => Error is not null;

    /// <summary>True when a column was present, however spelled.</summary>
    public bool Has(string normalisedKey) => Keys.Contains(normalisedKey);

    /// <summary>A sheet whose bytes could not be read at all.</summary>
    public static SheetData Failed(string message) =>
        new([], [], [], [], message);
}

/// <summary>Reads a worksheet into keyed rows.</summary>
public static partial class ExcelSheet
{
    /// <summary>
    /// The most datum rows read from one sheet; rows past it are ignored.
    /// </summary>
    public const int MaxRows = 20_000;

    /// <summary>
    /// Never throws for want of a good file: a bad or empty one comes back with
    /// <see cref="SheetData.Error"/> set.
    /// </summary>
    public static SheetData Read(byte[] bytes)
    {
        IReadOnlyList<ReadSheet> sheets;
        try
        {
            sheets = XlsxReader.Read(bytes, XlsxLimits.Import);
        }
        catch (XlsxTooLargeException e)
        {
            return SheetData.Failed(e.Message);
        }
        catch (XlsxReadException)
        {
            return SheetData.Failed(
                "This file could not be read as an Excel workbook. Save it as .xlsx and try again.");
        }
        if (sheets.Count == 0) return SheetData.Failed("The workbook has no sheets in it.");

        var rows = sheets[0].Rows;
        if (rows.Count == 0) return SheetData.Failed("The sheet is empty.");

        var headerIndex = -1;
        for (var r = 0; r < rows.Count; r++)
        {
            // The header is the first row with any non-blank cell, so blank rows above a
            // title-less table are skipped.
            if (rows[r].Any(c => AsText(c?.Value) is not null))
            {
                headerIndex = r;
                break;
            }
        }
        if (headerIndex == -1) return SheetData.Failed("The sheet is empty.");

        var headings = new List<string>();
        var keys = new List<string>();
        foreach (var cell in rows[headerIndex])
        {
            // A blank heading still takes a slot, keeping headings and keys aligned with column
            // positions.
            var text = AsText(cell?.Value) ?? string.Empty;
            headings.Add(text);
            keys.Add(Normalise(text));
        }

        var outRows = new List<IReadOnlyDictionary<string, ExcelValue>>();
        var rowNumbers = new List<int>();
        var leadCells = new List<string?>();
        // Rows past MaxRows are never read, so a sheet of 25,000 datum rows yields 20,000 and no
        // error.
        for (var r = headerIndex + 1; r < rows.Count && outRows.Count < MaxRows; r++)
        {
            var cells = rows[r];
            // Rows whose cells are all blank or whitespace are dropped, and so take no row number.
            if (!cells.Any(c => c?.Value is not null && AsText(c.Value) is not null)) continue;

            var byKey = new Dictionary<string, ExcelValue?>(StringComparer.Ordinal);
            for (var c = 0; c < keys.Count; c++)
            {
                // Columns with no usable heading, such as blank or "—", are left out of every row.
                if (keys[c].Length == 0) continue;
                // Last column wins, as it does when a key is repeated.
                byKey[keys[c]] = c < cells.Count ? cells[c]?.Value : null;
            }
            outRows.Add(byKey!);
            // Stored 1-based, so the row below a header on index 0 is reported as row 2.
            rowNumbers.Add(r + 1);
            // Taken from the first cell even when that column has no key, so a section title in an
            // unheaded column is still seen.
            leadCells.Add(cells.Count > 0 ? AsText(cells[0]?.Value) : null);
        }
        return new SheetData(headings, keys, outRows, rowNumbers, null, leadCells);
    }

    /// <summary>
    /// Case, spacing and punctuation all collapse, so “GSTIN”, “GST  IN” and
    /// “G.S.T.I.N.” all give “gstin”.
    /// </summary>
    public static string Normalise(string s) =>
        NotAlphanumeric().Replace(s.ToLowerInvariant(), string.Empty);

    [System.Text.RegularExpressions.GeneratedRegex("[^a-z0-9]", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex NotAlphanumeric();

    /// <summary>
    /// The cell’s value as trimmed text, or null when there is none.
    /// </summary>
    public static string? AsText(this ExcelValue? value)
    {
        if (value is null) return null;
        var text = DartText.Trim(value.ToString());
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// The cell's value as a number: an integer or a double as it is, TRUE/FALSE as 1 or 0,
    /// and text with any “Rs”, thousands separators and “/-” stripped before it is parsed.
    /// </summary>
    public static double? AsNumber(this ExcelValue? value) => value switch
    {
        null => null,
        IntValue { Value: var v } => v,
        DoubleValue { Value: var v } => v,
        TextValue { Value: var v } => ParseNumberText(v),
        BoolValue { Value: var v } => v ? 1 : 0,
        _ => null,
    };

    private static double? ParseNumberText(string text)
    {
        var raw = DartText.Trim(text);
        if (raw.Length == 0) return null;
        // "Rs. 1,250/-" becomes "1250"; the comma is removed without regard to culture, so "1,5"
        // reads as 15.
        var stripped = Rupees().Replace(raw, string.Empty)
            .Replace(",", string.Empty, StringComparison.Ordinal)
            .Replace("/-", string.Empty, StringComparison.Ordinal);
        // Trimmed again because stripping "Rs" can leave a leading space.
        return DartDouble.TryParse(DartText.Trim(stripped));
    }

    /// <summary>“Rs” or “Rs.” written beside a rupee figure.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\brs\.?", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.ECMAScript | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex Rupees();

    /// <summary>
    /// The cell's value as a civil date: a date or date-time as it is, a number as an
    /// Excel serial date (null outside 1..200000), and text as an ISO date or as
    /// day-month-year.
    /// </summary>
    public static DateOnly? AsDate(this ExcelValue? value) => value switch
    {
        null => null,
        DateValue { Year: var y, Month: var m, Day: var d } => new DateOnly(y, m, d),
        DateTimeValue { Value: var dt } => DateOnly.FromDateTime(dt),
        IntValue { Value: var v } => FromSerial(v),
        DoubleValue { Value: var v } => FromSerial(v),
        TextValue { Value: var raw } => ParseDateText(DartText.Trim(raw)),
        _ => null,
    };

    /// <summary>
    /// Serial 1 is 31 Dec 1899 from this base, and 45000 is 15 Mar 2023; fractional time is rounded
    /// to the nearest day.
    /// </summary>
    private static DateOnly? FromSerial(double serial) =>
        serial < 1 || serial > 200_000
            ? null
            : DateOnly.FromDateTime(new DateTime(1899, 12, 30).AddDays(Math.Round(serial, MidpointRounding.AwayFromZero)));

    private static DateOnly? ParseDateText(string raw)
    {
        if (raw.Length == 0) return null;
        // ISO forms are tried first, so "2024-03-05" is never misread as day-first.
        if (DartDate.TryParse(raw) is { } parsed)
            return DateOnly.FromDateTime(parsed);
        var match = DayFirst().Match(raw);
        if (!match.Success) return null;
        var day = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var year = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        // A two-digit year is taken as this century: "5/3/24" is 5 Mar 2024.
        if (year < 100) year += 2000;
        if (month is < 1 or > 12 || day is < 1 or > 31) return null;
        // Rejects impossible days such as 31/4 or 29/2 outside a leap year instead of letting
        // DateOnly throw.
        if (day > DateTime.DaysInMonth(year, month)) return null;
        return new DateOnly(year, month, day);
    }

    /// <summary>Day, month and year separated by “/”, “.” or “-”.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^([0-9]{1,2})[/.\-]([0-9]{1,2})[/.\-]([0-9]{2,4})$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex DayFirst();
}
