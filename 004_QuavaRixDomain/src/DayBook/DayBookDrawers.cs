using System.Collections.Generic;

namespace QuavaRix.Domain.DayBook;

/// <summary>
/// Every drawer's day and the shop day derived from them
/// </summary>
public sealed record DayBookDrawers(IReadOnlyList<DrawerDay> Drawers, DayBookDay Shop);
