using System.Globalization;
using QuavaRix.Data;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Branches;

/// <summary>The piggyback's copy of how much the shop may have.</summary>
/// <remarks>
/// The limits the Cloud last sent are kept in the settings table, so they are known even when the
/// Cloud cannot be reached.
/// </remarks>
public static class PlanLimitsStore
{
    /// <summary>The plan's name, the way it is shown to the owner.</summary>
    public const string PlanKey = "cloud_plan";

    /// <summary>How many branches the shop has on its plan.</summary>
    public const string BranchesKey = "cloud_plan_branches";

    /// <summary>How many tills the shop has on its plan.</summary>
    public const string PcsKey = "cloud_plan_pcs";

    /// <summary>The last limits the Cloud sent, or <see cref="PlanLimits.Offline"/> for a piggyback not yet teamed with the Cloud.</summary>
    public static PlanLimits Read(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A piggyback whose database has no settings table yet has never been teamed with the
        // Cloud, so it runs on the offline limits.
        if (!session.TableExists("settings"))
        {
            return PlanLimits.Offline;
        }
        // NumberStyles.None refuses signs, spaces and separators, so "-1", " 2" or "1,000" count
        // as missing; a stored zero also falls back to offline, since a plan covers at least one
        // branch.
        if (!int.TryParse(SettingsRepository.Get(session, BranchesKey), NumberStyles.None, CultureInfo.InvariantCulture, out var branches)
            || branches < 1)
        {
            return PlanLimits.Offline;
        }
        // A missing, unreadable or negative PC count defaults to three per branch: a 2-branch plan
        // allows 6 PCs.
        var pcs = int.TryParse(SettingsRepository.Get(session, PcsKey), NumberStyles.None,
                               CultureInfo.InvariantCulture, out var stored) && stored >= 0
            ? stored
            : branches * 3;
        var plan = SettingsRepository.Get(session, PlanKey);
        // An empty or missing plan name is shown as "Cloud".
        return new PlanLimits(plan is { Length: > 0 } ? plan : "Cloud", branches, pcs);
    }

    /// <summary>Remember the Cloud's limits, so the plan is enforced even when the Cloud cannot be reached.</summary>
    public static void Write(DbSession session, PlanLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        // Same rules Read applies, so a value written here is always read back as written rather
        // than falling back to offline.
        if (limits.Branches < 1 || limits.Pcs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limits), limits, "A plan covers at least one branch.");
        }
        SettingsRepository.Set(session, PlanKey, limits.Plan);
        SettingsRepository.Set(session, BranchesKey, limits.Branches.ToString(CultureInfo.InvariantCulture));
        SettingsRepository.Set(session, PcsKey, limits.Pcs.ToString(CultureInfo.InvariantCulture));
    }
}
