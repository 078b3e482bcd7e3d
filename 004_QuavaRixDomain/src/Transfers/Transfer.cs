using QuavaRix.Data;

namespace QuavaRix.Domain.Transfers;

/// A transfer HEAD as the register reads it — with `from_name`/`to_name`/`*_by_name`, because
/// the page shows who. Immutable.
public sealed record Transfer(long Id, string? Number, long FromBranch, string FromBranchName, long ToBranch,
    string ToBranchName, string Status, string? Notes,
    long? CreatedBy, string? CreatedByName, string CreatedAt,
    long? SentBy, string? SentAt,
    long? ReceivedBy, string? ReceivedByName, string? ReceivedAt, string? ReceivedNotes,
    long? CancelledBy, string? CancelledAt, string? CancelNote,
    string? UpdatedAt,
    IReadOnlyList<TransferItem> Items)
{
    /// The draft carries no number yet; the page falls back to the id.
    public string Display => Number ?? $"Draft {Id % 1099511627776L}";
    /// <summary>
    /// Unknown status codes go through TransferStatus.Label; the page never shows the raw code
    /// unless that method does.
    /// </summary>
    public string StatusLabel => TransferStatus.Label(Status);

    /// What this branch dispatched, at the cost it went at.
    public decimal QtySent => Items.Sum(i => i.QtySent);
    /// <summary>
    /// Sums each item's own ValueSent, so an empty item list gives zero for quantity and value
    /// alike.
    /// </summary>
    public decimal ValueSent => Items.Sum(i => i.ValueSent);
    /// Short units, at cost.
    public decimal ShortageValue => Items.Sum(i => i.Shortage * i.UnitCost);

    /// What was pulled back off the road after it had left. A cancelled transfer that never went
    /// out has nothing to call back.
    public bool CalledBack => Status == "cancelled" && SentAt is not null;

    /// <summary>
    /// Branch names fall back to "Branch &lt;id&gt;" when the LEFT JOIN finds no branch row, so the
    /// page always has a name to render; user names stay null instead.
    /// </summary>
    internal static Transfer FromRow(DbRow r, IReadOnlyList<TransferItem> items) => new(
        Id: r.Long("id"),
        Number: r.Text("transfer_no"),
        FromBranch: r.Long("from_branch"),
        FromBranchName: r.Text("from_name") ?? $"Branch {r.Long("from_branch")}",
        ToBranch: r.Long("to_branch"),
        ToBranchName: r.Text("to_name") ?? $"Branch {r.Long("to_branch")}",
        Status: r.TextOrEmpty("status"),
        Notes: r.Text("notes"),
        CreatedBy: r.NullableLong("created_by"),
        CreatedByName: r.Text("created_by_name"),
        CreatedAt: r.TextOrEmpty("created_at"),
        SentBy: r.NullableLong("sent_by"),
        SentAt: r.Text("sent_at"),
        ReceivedBy: r.NullableLong("received_by"),
        ReceivedByName: r.Text("received_by_name"),
        ReceivedAt: r.Text("received_at"),
        ReceivedNotes: r.Text("received_notes"),
        CancelledBy: r.NullableLong("cancelled_by"),
        CancelledAt: r.Text("cancelled_at"),
        CancelNote: r.Text("cancel_note"),
        UpdatedAt: r.TextOrEmpty("updated_at"),
        Items: items);
}
