namespace QuavaRix.Domain.Branches;

/// <summary>How many branches and PCs a plan allows.</summary>
public sealed record PlanLimits(string Plan, int Branches, int Pcs)
{
    /// <summary>The limits without a plan: one branch, any number of PCs.</summary>
    public static PlanLimits Offline { get; } = new("Offline", 1, int.MaxValue);
}
