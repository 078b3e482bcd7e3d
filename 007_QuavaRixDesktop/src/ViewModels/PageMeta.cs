namespace QuavaRix.Desktop.ViewModels;

/// Where a page is in its result set, rendered by the reusable page control.
///
/// A record rather than mutable fields, so the control does not have to know anything
/// about paging in order to render it.
public sealed record PageMeta(int Page, int PerPage, int Total)
{
    /// 1 based first row shown on this page; 0 when empty.
    public int From => Total == 0 ? 0 : ((Page - 1) * PerPage) + 1;

    /// Last row shown on this page; 0 when empty.
    public int To => Math.Min(Page * PerPage, Total);

    /// <summary>
    /// Page is 1-based, so page 1 has no previous page.
    /// </summary>
    public bool HasPrevious => Page > 1;
    /// <summary>
    /// With PerPage 20 and Total 45, page 2 ends at row 40 &lt; 45, so there is a next page; page 3
    /// shows 41–45 and has none.
    /// </summary>
    public bool HasNext => Page * PerPage < Total;

    public string Label => $"{From:N0}–{To:N0} of {Total:N0}";
}
