namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// The states that change what a <b>bare</b> keystroke means at the sale screen.
/// </summary>
public readonly record struct PosKeyContext(
    PosFocusZone Zone,
    bool ResultsOpen = false,
    bool SearchHasText = false,
    bool HasLines = false,
    bool HasSelectedLine = false,
    bool DialogOpen = false);
