namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>One tally tile, its tone already resolved to the markup's
/// tone-accent shape.</summary>
public sealed record ReportTile(string Title, string Value, string Tone, string Glyph);
