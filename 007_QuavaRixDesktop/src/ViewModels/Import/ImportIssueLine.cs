namespace QuavaRix.Desktop.ViewModels.Import;

/// <summary>Immutable issue line for the grid.</summary>
public sealed record ImportIssueLine(string Message, bool Fatal);
