namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>One "needs attention" line on the dashboard: a named thing (a low-stock
/// product) with a pill count, drawn in a theme tone.</summary>
public sealed record AlertLine(string Name, string Pill, string Tone);
