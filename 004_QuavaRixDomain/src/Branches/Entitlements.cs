using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;

namespace QuavaRix.Domain.Branches;

/// <summary>What the shop's plan allows, and how much of that is used.</summary>
/// <remarks>
/// The piggyback holds a copy of the last limits the Cloud sent (<see cref="PlanLimitsStore"/>),
/// so an offline shop keeps its plan's limits. Only the limits are enforced here.
/// </remarks>
public static class Entitlements
{
    /// <summary>The error a save that would pass the plan's limits is aborted with.</summary>
    public const string LimitCode = "plan.limit_reached";

    /// <summary>The error a refused downgrade is aborted with.</summary>
    public const string DowngradeCode = "plan.downgrade_over_limit";

    /// <summary>What the shop's plan allows (a shop that is not on a plan yet is <see cref="PlanLimits.Offline"/>).</summary>
    public static PlanLimits Limits(DbSession session) => PlanLimitsStore.Read(session);

    /// <summary>How much of that the shop is using, counting open branches and live tills.</summary>
    public static PlanUsage Usage(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Only PCs count toward the plan, and a retired writer frees its place; with no v2_writers
        // table the shop has no PCs in use.
        var pcs = !session.TableExists("v2_writers")
            ? 0
            : session.Scalar("SELECT COUNT(*) AS n FROM v2_writers WHERE kind = 'pc' AND retired_at IS NULL") is long total
                ? (int)total
                : 0;
        return new PlanUsage(BranchStore.ActiveCount(session), pcs);
    }

    /// <summary>The page's error for a branch beyond the plan.</summary>
    public static string BranchLimitText(int allowed) =>
        "Your plan allows " + Count(allowed, "branch", "branches") + ". Upgrade the plan to add more.";

    /// <summary>The page's error for a PC beyond the plan.</summary>
    public static string PcLimitText(int allowed) =>
        "Your plan allows " + Count(allowed, "PC", "PCs")
        + ". Free a PC that is not used, buy an extra PC, or upgrade the plan.";

    /// <summary>Refuse the one more open branch this shop's plan does not allow.</summary>
    public static void AssertCanAddBranch(DbSession session)
    {
        var limits = Limits(session);
        // Refuses when the new branch would pass the limit: with 2 allowed and 2 open, 3 > 2 is
        // refused.
        if (Usage(session).Branches + 1 > limits.Branches)
        {
            throw new DomainException(LimitCode, BranchLimitText(limits.Branches));
        }
    }

    /// <summary>Refuse the one more live till this shop's plan does not allow.</summary>
    public static void AssertCanAddPc(DbSession session)
    {
        var limits = Limits(session);
        // A plan of 0 PCs refuses even the first PC.
        if (Usage(session).Pcs + 1 > limits.Pcs)
        {
            throw new DomainException(LimitCode, PcLimitText(limits.Pcs));
        }
    }

    /// <summary>
    /// What is wrong with moving to <paramref name="target"/>'s limits, in plain words; empty when
    /// the shop may move. The branches to close are named, so the message says what to do about it.
    /// </summary>
    public static IReadOnlyList<string> DowngradeBlockers(DbSession session, PlanLimits target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var used = Usage(session);
        var blockers = new List<string>();
        if (used.Branches > target.Branches)
        {
            var over = used.Branches - target.Branches;
            // Suggests the newest open branches, highest ids first, because BranchWithinPlan keeps
            // the lowest ids; closing these leaves the covered branches as they are.
            var chosen = BranchStore.All(session)
                .Where(b => b.IsActive)
                .OrderByDescending(b => b.Id)
                .Take(over)
                .Select(b => b.Display);
            // With 4 open and a target of 2, over is 2 and the two highest-id open branches are
            // named.
            blockers.Add("Close " + Count(over, "branch", "branches") + " (for example " + string.Join(", ", chosen) + ").");
        }
        if (used.Pcs > target.Pcs)
        {
            blockers.Add("Free " + Count(used.Pcs - target.Pcs, "PC", "PCs") + ".");
        }
        return blockers;
    }

    /// <summary>Refuse the move (a checked error) when the shop is using more than the target allows.</summary>
    public static void AssertCanMoveTo(DbSession session, PlanLimits target)
    {
        var blockers = DowngradeBlockers(session, target);
        if (blockers.Count > 0)
        {
            // Usage is read again for the message only; DowngradeBlockers already decided the
            // refusal.
            var used = Usage(session);
            throw new DomainException(
                DowngradeCode,
                target.Plan + " allows " + Count(target.Branches, "branch", "branches") + " and "
                + Count(target.Pcs, "PC", "PCs") + "; this shop has "
                + Count(used.Branches, "open branch", "open branches") + " and "
                + Count(used.Pcs, "PC", "PCs") + " in use. "
                + string.Join(" ", blockers) + " Then change the plan.");
        }
    }

    /// <summary>
    /// Whether a write to this branch is within the plan: only a branch the plan covers (the lowest
    /// ids of the open ones), and branch 1 while it is the shop's only branch.
    /// </summary>
    public static bool BranchWithinPlan(DbSession session, long branch)
    {
        var allowed = Limits(session).Branches;
        // The covered branches are the lowest ids among the open ones, so a closed branch never
        // takes a place; with 2 allowed and open ids 1, 3, 5, only 1 and 3 are within.
        var within = BranchStore.All(session)
            .Where(b => b.IsActive)
            .Select(b => b.Id)
            .Order()
            .Take(allowed)
            .ToHashSet();
        // Branch 1 stays writable while the shop has at most one branch, even if it is closed or
        // the plan allows none.
        return within.Contains(branch) || (branch == 1 && BranchContext.BranchCount(session) <= 1);
    }

    /// <summary>
    /// Numbers are written invariant so the page text does not change with the PC's culture.
    /// </summary>
    private static string Count(int n, string one, string many) =>
        n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
}
