using System.Collections.Generic;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>A branch that can be chosen when going back.</summary>
public sealed record GoingBackBranch(long Id, string Code, string Name, int Pcs)
{
    /// <summary>
    /// This is the text the branch list shows, the code and the name joined by a middle dot, for
    /// example "02 · North".
    /// </summary>
    public string Display => Code + " · " + Name;
}

public sealed record GoingBackChoice(
    string ShopName,
    long Writer,
    long Branch,
    IReadOnlyList<GoingBackBranch> Branches,
    string? Blocked);
