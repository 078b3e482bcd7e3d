using System.Collections.Generic;
using System.Globalization;

namespace QuavaRix.Domain.Audit;

/// <summary>One option in the Entity filter. Labels are phrased to answer a
/// question — "what happened to the *stock list*?" — not to mirror a
/// <c>entity_type</c> column the user will never have seen.</summary>
public sealed record AuditFilter(string? EntityType, string Label);

/// <summary>
/// Pure rules for the change history page, free of any UI, so they are
/// unit-testable on their own.
/// </summary>
/// <remarks>
/// <para>
/// The history is not a feature to build but an existing log to expose:
/// rates, credit limits, roles, user accounts and settings are already
/// written to <c>audit_log</c>, with who, what, before → after and when.
/// Nothing is recorded here, and nothing in this page changes what is
/// recorded.
/// </para>
/// </remarks>
public static class ChangeHistoryRules
{
    /// <summary>The row cap. Older changes are not paged — the footer says
    /// when the cap is reached.</summary>
    public const int Limit = 300;

    /// <summary>The empty state shown when nothing has been recorded at all.</summary>
    public const string FirstUseTitle = "Nothing changed yet";
    /// <summary>
    /// Shown only when there is no history at all, so it speaks about the future rather than about
    /// filters.
    /// </summary>
    public const string FirstUseMessage =
        "Edits to rates, credit limits, roles and settings will be recorded here from now on.";

    /// <summary>The empty state when a valid filter matches no rows.</summary>
    public const string FilteredTitle = "No results for these filters";
    /// <summary>
    /// Kept separate from the first-use text so that an empty filter result is never mistaken for
    /// an empty log.
    /// </summary>
    public const string FilteredMessage =
        "Nothing in the change history matches. Clear the filters to see every change.";

    /// <summary>The footer count. At the cap it explains the limit; below it
    /// the count is exact and needs no caveat.</summary>
    public static string CountText(int count)
    {
        // At the cap the true total is unknown, since the query stops at Limit rows, so no exact
        // count is claimed.
        if (count >= Limit) return $"Showing the newest {Limit} changes";
        // N0 with the invariant culture gives 1,234 style grouping whatever the machine locale.
        return $"{count.ToString("N0", CultureInfo.InvariantCulture)} " + (count == 1 ? "change" : "changes");
    }

    /// <summary>
    /// The Entity filter. Roles are grouped by a trailing dot because their
    /// tags are <c>role.create</c>, <c>role.update</c> and <c>role.delete</c>.
    /// </summary>
    public static IReadOnlyList<AuditFilter> Filters { get; } =
    [
        new AuditFilter(null, "Everything"),
        new AuditFilter("product", "Products"),
        new AuditFilter("setting", "Settings"),
        new AuditFilter("user", "Users"),
        new AuditFilter("customer", "Customers"),
        new AuditFilter("role.", "Roles"),
        new AuditFilter("day_book", "Day Book"),
    ];
}
