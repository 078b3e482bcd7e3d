using QuavaRix.Data;

namespace QuavaRix.Domain.DayBook;

/// <summary>What <see cref="DayBookService.Picture"/> returns: everything the Day Book screen reads off a day.</summary>
/// <param name="Book">The day itself.</param>
/// <param name="Drawer">Which drawer's day this is, once a shop counts more than one.</param>
/// <param name="ShopKeepsSeparateDrawers">Whether the shop counts more than one drawer at all, which decides whether the breakdown means anything.</param>
/// <param name="Drawers">The day's breakdown by drawer.</param>
public sealed record DayBookPicture(
    DayBookDay Book,
    DrawerScope? Drawer,
    bool ShopKeepsSeparateDrawers,
    DayBookDrawers Drawers);

/// <summary>One line of a day's breakdown.</summary>
/// <param name="CounterId">What the counter is called in the counter registry. Null for the day as a whole.</param>
/// <param name="Name">What to call the line.</param>
/// <param name="Day">The drawer's own figures for the day.</param>
/// <param name="Started">Whether that drawer has anything recorded against it today, so a line that has not been touched reads differently from one that holds nothing.</param>
public sealed record DrawerDay(string? CounterId, string Name, DayBookDay Day, bool Started)
{
    /// <summary>The user the counter's row was written by. Null for the day as a whole.</summary>
    public long? Writer { get; init; }

    /// <summary>Which branch the counter's row was written at. Null for the day as a whole.</summary>
    public long? Branch { get; init; }
}
