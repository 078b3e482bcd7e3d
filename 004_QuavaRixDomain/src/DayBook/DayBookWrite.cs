using QuavaRix.Domain.Banking;

namespace QuavaRix.Domain.DayBook;

/// <summary>
/// What one write did to the fact tables, so the caller books an
/// event for exactly that and also knows whether it EXPRESSED money — both
/// writes can leave a figure untouched (<c>SALES_PORT_PLAN.md</c> §7's
/// NotifyBalances discipline, for the day kind).
/// </summary>
/// <param name="RowId">The day's <c>day_book</c> domain id ON the shop.</param>
/// <param name="Created">The row exists now having not existed before.</param>
/// <param name="Removed">Bank entries this write REMOVED ON THE SHOP — by replacement, retirement, final wipe, or the supersede of the day's money-ledger projection.</param>
/// <param name="Posting">The bank entry this write ADDED ON THE SHOP, or null.</param>
/// <param name="DrawerRowId">
/// The counter's drawer-sheet row this write also wrote, when the counter
/// is not the Shop one (<c>step22_COUNTER_SHEET_PLAN.md</c> rule 2) — the
/// payload every day_book event then names as its <c>drawer</c>, so a
/// mirroring station can tell the shop's own till from somebody else's.
/// </param>
public sealed record DayBookWrite(
    long RowId,
    bool Created,
    IReadOnlyList<BankEntrySnapshot> Removed,
    BankPosting? Posting,
    long? DrawerRowId = null)
{
    /// <summary>The day's row is the shop's own row, <c>RowId</c> into <c>day_book</c> (false: a drawer sheet, <c>v2_drawer_days</c>).</summary>
    public bool ShopRow { get; init; } = true;

    /// <summary>
    /// The table the day's row went to, by side — the table name a
    /// replica's snapshot overwrite keys by (DATA_LAYOUT.md §4): a drawer
    /// sheet is not a Shop Book column and must not be laid down as one.
    /// </summary>
    public string Table => ShopRow ? "day_book" : "v2_drawer_days";
}
