namespace QuavaRix.Domain.Reports;

/// <summary>The tone words a report tints a cell, a row or a summary box with.
/// The word is the contract; the UI maps each to its colour.</summary>
public static class RegisterTone
{
    /// <summary>
    /// These strings are the contract with the UI, so renaming a value breaks its colour mapping
    /// even though the code still compiles.
    /// </summary>
    public const string Red = "red";
    public const string Amber = "amber";
    public const string Orange = "orange";
    public const string Green = "green";
    public const string Blue = "blue";
    public const string Zebra = "zebra";
    public const string Muted = "muted";

    /// <summary>A section's striping. Odd rows tint.</summary>
    internal static string? Stripe(int index) => index % 2 == 0 ? null : Zebra;
}

/// <summary>One cell: its text and an optional tone the UI applies (null = default).</summary>
public sealed record RegisterCell(string Text, string? Tone = null)
{
    /// <summary>A plain text cell with no tone.</summary>
    public static implicit operator RegisterCell(string text) => new(text);
}

/// <summary>One data row: its cells and an optional whole-row tone.</summary>
public sealed record RegisterRow(IReadOnlyList<RegisterCell> Cells, string? Tone = null);

/// <summary>A totals box: a label over a value, optionally toned.</summary>
public sealed record SummaryBox(string Label, string Value, string? Tone = null);

/// <summary>One boxed list of a report, already formatted for reading: a heading with
/// optional detail and tone, the column titles, the rows and the total line.</summary>
public sealed record RegisterSection(
    string Heading,
    string? HeadingDetail,
    string? HeadingTone,
    IReadOnlyList<string> Columns,
    IReadOnlyList<RegisterRow> Rows,
    IReadOnlyList<string>? Total = null);
