/*
 * Manages shop roles and their permission rows, with every change running inside one database
 * write session. Reads load all roles and all permission rows, then group the actions by role id.
 * Create, Update and Delete each validate first and throw DomainException with a short code, then
 * change rows. When an actor id is given they write an audit entry, and they always append a
 * RoleEvents record. Users point at roles by name, not id, so a rename also rewrites matching
 * users.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Domain.Audit;
using QuavaRix.Domain.Branches;
using DartDatabase = QuavaRix.Data.AgroDatabase;

namespace QuavaRix.Domain.Access;

/// <summary>
/// Create / rename / re-describe / re-permission / delete the shop's roles.
/// Permissions are replaced wholesale on an edit — the screen always sends the whole set — and the
/// Admin role is left alone (it has every action and would otherwise be lockable).
/// </summary>
public sealed class RoleRepository(DartDatabase database)
{
    public const string NameRequired = "Enter a name for this role.";
    public const string IdMissing = "Role id missing.";
    public const string RoleGone = "This role no longer exists.";
    public const string AdminLocked = "The Admin role cannot be changed — otherwise a shop could lock itself out of user management.";
    public const string AdminNotDeletable = "The Admin role cannot be deleted.";

    public const string AuditCreate = "role.create";
    public const string AuditUpdate = "role.update";
    public const string AuditDelete = "role.delete";

    /// <summary>
    /// Added to the delete in Update so that permission rows whose action is one of
    /// BranchRights.Codes survive the wholesale replacement, while rows with a NULL or other action
    /// are removed.
    /// </summary>
    private static readonly string BranchCodesKept =
        " AND (action IS NULL OR action NOT IN (" + string.Join(", ", BranchRights.Codes.Select(c => "'" + c + "'")) + "))";

    public static string Duplicate(string name) => "A role called \"" + name + "\" already exists.";

    public static string BuiltinNotDeletable(string name) =>
        "\"" + name + "\" is a built-in role and cannot be deleted. You can change its permissions instead.";

    public static string StillHeld(int holders, string name) =>
        $"{holders} user(s) still hold the \"{name}\" role. Move them to another role first, then delete this one.";

    public IReadOnlyList<Role> GetAll() => database.Read(GetAll);

    public static IReadOnlyList<Role> GetAll(DbSession session)
    {
        // System roles come first, then built-in ones, then names compared case-insensitively,
        // with id as the tie-break.
        var rows = session.Query(
            "SELECT * FROM roles ORDER BY is_system DESC, is_builtin DESC, lower(name) NULLS FIRST, id");

        var byRole = new Dictionary<long, List<AppAction>>();
        foreach (var row in session.Query("SELECT * FROM role_permissions ORDER BY id"))
        {
            // Action codes that fail to parse are skipped, and a repeated code for the same role
            // is stored once, so rows (1,"x"),(1,"x") give role 1 a single action.
            if (!AppActionCodes.TryParse(row.Text("action"), out var action)) continue;
            var list = byRole.GetValueOrDefault(row.Long("role_id"));
            if (list is null) byRole[row.Long("role_id")] = list = [];
            if (!list.Contains(action)) list.Add(action);
        }

        // A role with no usable permission rows gets an empty action list rather than being left
        // out.
        return rows.Select(r => Role.FromRow(r, byRole.TryGetValue(r.Long("id"), out var list) ? list : [])).ToList();
    }

    public Role? ByName(string name) => database.Read(s => ByName(s, name));

    public static Role? ByName(DbSession session, string name)
    {
        // Matching is case-insensitive, so "cashier" finds "Cashier"; it loads every role with its
        // permissions to do so.
        var wanted = name.ToLowerInvariant();
        return GetAll(session).FirstOrDefault(r => r.Name.ToLowerInvariant() == wanted);
    }

    /// <summary>How many users currently hold a role — a role in use cannot be deleted.</summary>
    public int UserCount(string roleName) => database.Read(s => UserCount(s, roleName));

    /// <summary>
    /// COUNT(*) comes back boxed as a long, so it is unboxed to long before narrowing to int.
    /// </summary>
    public static int UserCount(DbSession session, string roleName) =>
        (int)(long)session.Scalar("SELECT COUNT(*) c FROM users WHERE role = @roleName", new { roleName })!;

    public void SeedIfEmpty() => database.Write(LegacyRoleSeeding.SeedIfEmpty);

    public long Create(string name, string? description, IEnumerable<AppAction> actions, long? actorId) =>
        database.Write(s =>
        {
            var trimmed = DartText.Trim(name);
            if (trimmed.Length == 0) throw new DomainException("role_name_required", NameRequired);
            // Because ByName ignores case, creating "Cashier" fails when "cashier" already exists.
            if (ByName(s, trimmed) is not null) throw new DomainException("role_duplicate", Duplicate(trimmed));

            // Repeats in the requested actions are dropped before insert, keeping first-seen
            // order.
            var granted = Distinct(actions);
            var id = s.Insert("""
                INSERT INTO roles (name, description, is_builtin, is_system, created_at)
                VALUES (@trimmed, @description, 0, 0, @now)
                """, new { trimmed, description, now = Now(s) });
            WriteActions(s, id, granted);
            Audit(s, actorId, trimmed, id, before: null, after: granted, AuditCreate);
            RoleEvents.AppendUpserted(s, id, "created", null, 0);
            return id;
        });

    public void Update(long id, string name, string? description, IEnumerable<AppAction> actions, long? actorId) =>
        database.Write(s =>
        {
            var trimmed = DartText.Trim(name);
            if (trimmed.Length == 0) throw new DomainException("role_name_required", NameRequired);

            var row = s.QuerySingleOrDefault("SELECT * FROM roles WHERE id = @id LIMIT 1", new { id })
                      ?? throw new DomainException("role_missing", RoleGone);
            var existing = Role.FromRow(row, []);
            // The system role is refused before any name check, so nothing about it can be edited.
            if (existing.IsSystem) throw new DomainException("role_admin_locked", AdminLocked);
            var clash = ByName(s, trimmed);
            // A clash with the role itself is allowed, so changing only the letter case of its own
            // name passes.
            if (clash is not null && clash.Id != id) throw new DomainException("role_duplicate", Duplicate(trimmed));

            // The old action set is read before the permission rows are deleted, so the audit
            // entry can show before and after.
            var before = GetAll(s).FirstOrDefault(r => r.Id == id)?.Actions ?? existing.Actions;
            var granted = Distinct(actions);

            s.Execute("UPDATE roles SET name = @trimmed, description = @description WHERE id = @id",
                new { trimmed, description, id });

            var usersRepointed = 0;
            // This is an ordinal comparison, so a case-only rename also re-points users.
            if (existing.Name != trimmed)
                // Assignment is by name, so renaming must re-point (users sharing the old name too).
                usersRepointed = s.Execute("UPDATE users SET role = @trimmed WHERE role = @oldName",
                    new { trimmed, oldName = existing.Name });

            s.Execute("DELETE FROM role_permissions WHERE role_id = @id" + BranchCodesKept, new { id });
            WriteActions(s, id, granted);
            Audit(s, actorId, trimmed, id, before: before, after: granted, AuditUpdate);
            RoleEvents.AppendUpserted(s, id, "updated", existing.Name != trimmed ? existing.Name : null, usersRepointed);
        });

    public void Delete(long id, long? actorId) =>
        database.Write(s =>
        {
            var row = s.QuerySingleOrDefault("SELECT * FROM roles WHERE id = @id LIMIT 1", new { id });
            // Deleting a missing id is a no-op rather than an error.
            if (row is null) return; // already gone — nothing to remove
            var role = GetAll(s).FirstOrDefault(r => r.Id == id) ?? Role.FromRow(row, []);
            // The message depends on the role: the system role gets the Admin text, and any other
            // undeletable role is named as built-in.
            if (!role.IsDeletable)
                throw new DomainException("role_not_deletable",
                    role.IsSystem ? AdminNotDeletable : BuiltinNotDeletable(role.Name));

            var holders = UserCount(s, role.Name);
            if (holders > 0) throw new DomainException("role_in_use", StillHeld(holders, role.Name));

            // The snapshot is taken before the rows go, so the deleted event carries the role's
            // last state.
            var snapshot = RoleEvents.Snapshot(s, id);
            // Unlike Update, this removes every permission row for the role, branch codes
            // included.
            s.Execute("DELETE FROM role_permissions WHERE role_id = @id", new { id });
            s.Execute("DELETE FROM roles WHERE id = @id", new { id });
            // Audit needs an actor, but the deleted event below is appended either way.
            if (actorId.HasValue)
                AuditLog.RecordOne(s, AuditDelete, id, role.Name, "permissions", Describe(role.Actions), "deleted", actorId.Value);
            RoleEvents.AppendDeleted(s, snapshot);
        });

    public static string Describe(IEnumerable<AppAction> actions)
    {
        // Codes are de-duplicated and sorted ordinally, so [b, a, a] becomes "a, b" and an empty
        // set becomes "none".
        var codes = actions.Select(AppActionCodes.Code).Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.Ordinal).ToList();
        return codes.Count == 0 ? "none" : string.Join(", ", codes);
    }

    private static void Audit(DbSession s, long? actorId, string name, long id,
        IReadOnlyList<AppAction>? before, IReadOnlyList<AppAction> after, string entity)
    {
        // Without an actor id nothing is audited.
        if (actorId is not { } actor) return;
        // Create passes no before set, which is recorded as an empty dictionary rather than a
        // "permissions" entry.
        AuditLog.Record(s, entity, id, name,
            before is null ? new Dictionary<string, object?>() : new Dictionary<string, object?> { ["permissions"] = Describe(before) },
            new Dictionary<string, object?> { ["permissions"] = Describe(after) }, actor, null);
    }

    private static void WriteActions(DbSession s, long roleId, IReadOnlyList<AppAction> actions)
    {
        foreach (var action in actions)
            s.Execute("INSERT INTO role_permissions (role_id, action) VALUES (@roleId, @action)",
                new { roleId, action = AppActionCodes.Code(action) });
    }

    private static List<AppAction> Distinct(IEnumerable<AppAction> actions)
    {
        var seen = new HashSet<AppAction>();
        // HashSet.Add returns false for a repeat, so Where keeps only first occurrences: [x, y, x]
        // gives [x, y].
        return actions.Where(seen.Add).ToList();
    }

    /// <summary>
    /// Timestamps come from the database clock's local time, stored as ISO text.
    /// </summary>
    private static string Now(DbSession s) => LegacyDates.ToIso(s.Database.Clock.LocalNow);
}
