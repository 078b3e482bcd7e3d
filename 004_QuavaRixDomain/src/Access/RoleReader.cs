using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Data;

namespace QuavaRix.Domain.Access;

/// <summary>
/// The reads that live above both <c>QuavaRix.Core</c> (which cannot see the
/// database) and <c>AppSecurity</c> (which is static and has no session), so
/// the roles query is written once here rather than copied into each caller.
/// </summary>
public static class RoleReader
{
    /// <summary>
    /// The whole <c>roles</c> + <c>role_permissions</c> vocabulary as one
    /// case-sensitive role-name → action-set map, for
    /// <see cref="Permissions.Loaded"/>.
    ///
    /// The users screen lists a user under a role by string, and this lookup
    /// is that string — one table, so what the picker offers and what gets
    /// enforced cannot drift apart. Every row is included, even one no action
    /// is granted to, so such a role grants nothing rather than being missing.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlySet<AppAction>> PermissionMap(DbSession session)
    {
        // Fresh sets per call, so the returned value shares no mutable state
        // with any earlier one.
        var sets = session.Query("SELECT name FROM roles", null)
            .ToDictionary(r => r.TextOrEmpty("name"), _ => new HashSet<AppAction>(),
                StringComparer.Ordinal);

        // Grants whose role name is missing from the first query are skipped, so the map only ever
        // holds the names that query returned.
        foreach (var row in session.Query(
            "SELECT r.name AS role, p.action FROM role_permissions p " +
            "JOIN roles r ON r.id = p.role_id", null))
        {
            // Codes the table holds that no longer exist in the app are simply
            // never granted — the enum is the single source of truth.
            if (AppActionCodes.TryParse(row.Text("action"), out var action)
                && sets.TryGetValue(row.TextOrEmpty("role"), out var set))
                set.Add(action);
        }

        // Copies into a fresh ordinal dictionary, so role names stay case-sensitive: "cashier" and
        // "Cashier" are two different roles.
        return sets.ToDictionary(kv => kv.Key, IReadOnlySet<AppAction> (kv) => kv.Value,
            StringComparer.Ordinal);
    }
}
