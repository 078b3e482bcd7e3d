namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// One keyboard hint under the bill - the key and what it does, at the top-right of the
/// panel rather than in a status bar of its own.
/// </summary>
public sealed record PosHint(string Key, string Label);
