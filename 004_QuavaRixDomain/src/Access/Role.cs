using System.Collections.Generic;
using System.Linq;
using QuavaRix.Data;

namespace QuavaRix.Domain.Access;

/// <summary>
/// A named set of <see cref="AppAction"/>s — one row of the roles editor screen.
///
/// The roles vocabulary out here is the open, data-driven one: <c>roles</c> and
/// <c>role_permissions</c>. Before this, the roles screen only ever showed the
/// three built-in rows and one toggle grid per built-in, because the screen
/// iterated a hard-coded C# enum of three — a role somebody created themselves
/// simply had nothing to count and no grid to fill in.
///
/// <see cref="Permissions.Loaded"/> reads this vocabulary: the role string on a
/// user is looked up in the same table, so a custom role assigned in the picker
/// and the addable roles tile are the same set of rows.
/// </summary>
/// <param name="IsBuiltin">
/// True for the three seeded rows. Admin, Store Manager and Cashier cannot be
/// deleted; their permissions can still be edited.
/// </param>
/// <param name="IsSystem">
/// True for the sentinel row only — the Admin carve-out, which can be neither
/// edited nor deleted, and which <see cref="Allows"/> treats as allowing
/// every action.
/// </param>
/// <param name="CreatedAt">
/// Legacy ISO local time, not UTC.
/// </param>
public sealed record Role(
    long Id,
    string Name,
    string Description,
    bool IsBuiltin,
    bool IsSystem,
    IReadOnlyList<AppAction> Actions,
    string? CreatedAt)
{
    /// <summary>
    /// Used to show what an Admin would be shown — a full, disabled set — not
    /// what gets saved. The sentinel bypass itself is <see cref="Permissions.Can"/>,
    /// decided by the user's admin flag and checked before a role is ever
    /// looked up.
    /// </summary>
    public bool Allows(AppAction action) => IsSystem || Actions.Contains(action);

    /// <summary>Built-ins too: only the sentinel row is locked.</summary>
    public bool IsEditable => !IsSystem;

    /// <summary>
    /// Only a row that is neither the sentinel nor one of the seeded built-ins can be deleted, so
    /// the Admin, Store Manager and Cashier rows always survive.
    /// </summary>
    public bool IsDeletable => !IsSystem && !IsBuiltin;

    /// <summary>
    /// The flags count as true only when the stored value is exactly 1; any other number reads as
    /// false. CreatedAt stays null when the column is null, while name and description fall back to
    /// empty text.
    /// </summary>
    internal static Role FromRow(DbRow r, IReadOnlyList<AppAction> actions) =>
        new(
            Id: r.Long("id"),
            Name: r.TextOrEmpty("name"),
            Description: r.TextOrEmpty("description"),
            IsBuiltin: r.Long("is_builtin") == 1,
            IsSystem: r.Long("is_system") == 1,
            Actions: actions,
            CreatedAt: r.Text("created_at"));
}
