namespace QuavaRix.Domain.Parchoon;

/// <summary>
/// A batch's stock split into whole bags and leftover loose kg.
/// <see cref="LooseKg"/> is rounded to 3 decimals and snapped to zero when it is
/// within <see cref="ParchoonMath.KgEpsilon"/> of none or of a whole bag.
/// </summary>
public sealed record BagsAndKg(long Bags, decimal LooseKg)
{
    /// <summary>Whether there is any leftover loose kg.</summary>
    public bool HasLoose => LooseKg >= ParchoonMath.KgEpsilon;
}
