/*
 * Holds one stored branch row, built from a query row, with a code-and-name label for lists.
 */
namespace QuavaRix.Data.Branches;

/// <summary>One store location inside the install.</summary>
public sealed record BranchInfo(
    long Id,
    string Code,
    string Name,
    string? Address,
    string? Phone,
    bool IsActive,
    string CreatedAt,
    string? ClosedAt)
{
    /// <summary><c>CODE · Name</c>, for lists and pickers.</summary>
    public string Display => Code + " · " + Name;

    /// <summary>
    /// IsActive is true only when is_active reads exactly 1, so 0, which SetClosed writes when
    /// closing a branch, makes it inactive.
    /// </summary>
    internal static BranchInfo FromRow(DbRow r) => new(
        r.Long("id"),
        r.TextOrEmpty("code"),
        r.TextOrEmpty("name"),
        r.Text("address"),
        r.Text("phone"),
        r.Long("is_active", 1) == 1,
        r.TextOrEmpty("created_at"),
        r.Text("closed_at"));
}
