namespace QuavaRix.Domain.Branches;

/// <summary>How much of a shop's plan the shop is using.</summary>
public sealed record PlanUsage(int Branches, int Pcs);
