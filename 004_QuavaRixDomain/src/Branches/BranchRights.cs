using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.Branches;

/// <summary>
/// What a role is trusted to do across branches, stored in <c>role_permissions</c> beside the other rights.
///
/// Three actions:
///   * SendTransfers / ReceiveTransfers — moving stock between the shop's branches;
///   * AllBranches — looking beyond the branch you are sitting at.
///
/// An absent row or an absent table means not allowed. Admins always can.
/// </summary>
public sealed class BranchRights
{
    /// <summary>
    /// Role name to the actions it carries, compared ordinally, so "store manager" and "Store
    /// Manager" are different roles.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlySet<BranchAction>> _roles;

    private BranchRights(IReadOnlyDictionary<string, IReadOnlySet<BranchAction>> roles) => _roles = roles;

    /// <summary>The stable code an action is stored under.</summary>
    public static string Code(BranchAction action) => action switch
    {
        BranchAction.SendTransfers => "sendTransfers",
        BranchAction.ReceiveTransfers => "receiveTransfers",
        BranchAction.AllBranches => "allBranches",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    /// <summary>
    /// Maps a stored code back to its action; the match is exact and case-sensitive, and an unknown
    /// code returns false with the default action.
    /// </summary>
    public static bool TryParse(string code, out BranchAction action)
    {
        foreach (var candidate in Enum.GetValues<BranchAction>())
        {
            if (Code(candidate) == code) { action = candidate; return true; }
        }
        action = default;
        return false;
    }

    /// <summary>The sentence on the checkbox that grants an action.</summary>
    public static string Label(BranchAction action) => action switch
    {
        BranchAction.SendTransfers => "Send stock to another branch",
        BranchAction.ReceiveTransfers => "Receive stock from another branch",
        BranchAction.AllBranches => "See all branches",
        _ => action.ToString(),
    };

    /// <summary>The grey helper under an action's checkbox: what the right is for.</summary>
    public static string Hint(BranchAction action) => action switch
    {
        BranchAction.SendTransfers => "Takes stock out of this branch and puts it on the road to another one.",
        BranchAction.ReceiveTransfers => "Puts stock that arrived from another branch into this branch's stock.",
        BranchAction.AllBranches => "Combined reports, and every branch's stock and day book, not only this branch's.",
        _ => string.Empty,
    };

    /// <summary>The sentence the app says when a role lacks an action.</summary>
    public static string DenialReason(BranchAction action) => action switch
    {
        BranchAction.SendTransfers => "You do not have permission to send stock to another branch. Ask an Admin to do it, or to change your role.",
        BranchAction.ReceiveTransfers => "You do not have permission to receive stock from another branch. Ask an Admin to do it, or to change your role.",
        BranchAction.AllBranches => "You can see only this branch. Ask an Admin for the \"See all branches\" permission.",
        _ => "You do not have permission for this.",
    };

    /// <summary>
    /// Builds the rights from every role's rows. Rows whose code no action defines are skipped, and
    /// duplicate rows for one role collapse into the set.
    /// </summary>
    public static BranchRights Load(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Without the role tables there is nothing to read: only Admins pass.
        if (!session.TableExists("roles") || !session.TableExists("role_permissions"))
        {
            // Missing tables are not an error: every non-Admin is refused every branch action.
            return None;
        }

        var byRole = new Dictionary<string, HashSet<BranchAction>>(StringComparer.Ordinal);
        foreach (var row in session.Query("SELECT r.name AS role, p.action FROM role_permissions p JOIN roles r ON r.id = p.role_id"))
        {
            if (!TryParse(row.Text("action"), out var action))
            {
                continue;
            }

            // A row with no role name is filed under the empty name.
            var role = row.TextOrEmpty("role");
            if (!byRole.TryGetValue(role, out var actions))
            {
                byRole[role] = actions = [];
            }

            actions.Add(action);
        }

        return new BranchRights(byRole.ToDictionary(kv => kv.Key, kv => (IReadOnlySet<BranchAction>)kv.Value, StringComparer.Ordinal));
    }

    /// <summary>Reads the rights in a read session of its own.</summary>
    public static BranchRights Load(AgroDatabase database) => database.Read(Load);

    /// <summary>
    /// Null users are always refused; Admins pass even when their role has no rows.
    /// </summary>
    public bool Can(UserAccount? user, BranchAction action) =>
        user is not null && (user.IsAdmin || (_roles.TryGetValue(user.Role, out var actions) && actions.Contains(action)));

    /// <summary>Throws a <see cref="DomainException"/> when the user's role lacks it; Admins always pass.</summary>
    public void Require(UserAccount? user, BranchAction action)
    {
        if (!Can(user, action))
        {
            throw new DomainException("permission_denied", DenialReason(action));
        }
    }

    /// <summary>The actions one role carries, in the order their rows were stored.</summary>
    public static IReadOnlyList<BranchAction> OfRole(DbSession session, long roleId) =>
        session.Query("SELECT action FROM role_permissions WHERE role_id = @roleId ORDER BY id", new { roleId })
               .Select(r => TryParse(r.Text("action"), out var action) ? action : (BranchAction?)null)
               .OfType<BranchAction>()
               .Distinct()
               .ToList();

    /// <summary>
    /// Replaces one role's branch rights with the ticked set: rows no longer wanted are deleted, new
    /// ones inserted. Rows for codes no action defines are left alone.
    /// </summary>
    public static void SetForRole(DbSession session, long roleId, IEnumerable<BranchAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        // Duplicates in the ticked set are removed so each wanted action is inserted at most once.
        var wanted = actions.Distinct().ToList();
        var have = OfRole(session, roleId);

        foreach (var removed in have.Where(a => !wanted.Contains(a)))
        {
            // Deletes every row for that code, so duplicate stored rows of one action all go.
            session.Execute("DELETE FROM role_permissions WHERE role_id = @roleId AND action = @code", new { roleId, code = Code(removed) });
        }

        // Compares against the distinct stored actions, so an action already held is not inserted
        // a second time.
        foreach (var added in wanted.Where(a => !have.Contains(a)))
        {
            session.Execute("INSERT INTO role_permissions (role_id, action) VALUES (@roleId, @code)", new { roleId, code = Code(added) });
        }
    }

    /// <summary>No rights rows: only Admins can do any branch action.</summary>
    public static BranchRights None { get; } = new(new Dictionary<string, IReadOnlySet<BranchAction>>());

    /// <summary>Every action's code.</summary>
    public static IReadOnlyList<string> Codes { get; } = Enum.GetValues<BranchAction>().Select(Code).ToList();
}
