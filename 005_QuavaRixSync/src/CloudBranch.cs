using System;

namespace QuavaRix.Sync;

/// <summary>
/// One branch: an id, a code and a name.  <c>Display</c> is what the
/// pickers show, with the code first and the name after it.
/// </summary>
public sealed record CloudBranch(long Id, string Code, string Name)
{
    /// <summary>
    /// Display is built by plain concatenation, so a null Code or Name leaves only the " · "
    /// separator and the other part.
    /// </summary>
    public string Display => Code + " · " + Name;
}

/// <summary>
/// One PC seated on the license.  <c>Writer</c> may be null.
/// </summary>
public sealed record SeatedPc(
    string DeviceId,
    long? Writer,
    string Label,
    long Branch,
    string BranchName,
    DateTimeOffset? LastSeenAt);
