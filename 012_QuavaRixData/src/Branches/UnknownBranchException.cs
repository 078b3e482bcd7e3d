namespace QuavaRix.Data.Branches;

/// <summary>Thrown when a scope names a branch that is not stored.</summary>
public sealed class UnknownBranchException(long branch)
    : InvalidOperationException($"Branch {branch} is not one of this shop's branches.")
{
    /// <summary>The branch number that was asked for.</summary>
    public long Branch { get; } = branch;
}
