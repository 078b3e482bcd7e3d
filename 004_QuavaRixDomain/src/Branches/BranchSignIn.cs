using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.Branches;

/// <summary>
/// Which people may sign in on a branch PC. While the shop has one branch (or no branch assignments
/// table) anyone may; otherwise the PC's branch decides, and a person who does not work there gets
/// a sentence saying so.
/// </summary>
public static class BranchSignIn
{
    /// <summary>
    /// Null when this person may sign in on this PC; otherwise the sentence saying why not. The PC's
    /// branch is its writer branch, or else the branch stored for the PC; a PC with neither lets anyone in.
    /// </summary>
    public static string? Refusal(DbSession session, UserAccount user)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(user);

        if (!session.TableExists("v2_user_branches") || BranchContext.BranchCount(session) <= 1)
        {
            return null;
        }

        var target = BranchContext.WriterBranch(session) ?? PcBranch.Stored(session);
        // A PC with no writer branch and no stored branch lets anyone in.
        if (target is not { } branchId || BranchStore.MayWorkIn(session, user.Id, branchId))
        {
            return null;
        }

        // Falls back to "Branch 7" style wording when the branch row is gone.
        var name = BranchStore.Find(session, branchId)?.Name ?? $"Branch {branchId}";
        return $"{user.Name} does not work at {name}, so they cannot sign in on this PC. The owner or an Admin can give access on the Users page.";
    }
}
