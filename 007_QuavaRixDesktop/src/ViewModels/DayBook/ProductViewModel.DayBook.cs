namespace QuavaRix.Desktop.ViewModels.DayBook;

/// <summary>
/// One printed row of the Day-Book preview.
///
/// <para><c>GapBefore</c> reserves one blank line above the row.</para>
/// </summary>
public sealed record MoneyLine(string Label, string Amount, bool IsMinus = false, bool IsBold = false, bool GapBefore = false, bool IsSubHead = false);

/// <summary>
/// One row of the drawer overlay.
/// </summary>
public sealed record DrawerLine(
    string Name, string Opening, string Expected, string Counted,
    string Status, string Tone, bool IsThisCounter, bool IsTotal);
