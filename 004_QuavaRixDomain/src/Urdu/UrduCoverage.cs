namespace QuavaRix.Domain.Urdu;

/// <summary>How much of the name set is already in Urdu - what the Urdu screen shows at the head of the
/// page and what tells an owner whether their slips can go out in Urdu yet.</summary>
public sealed record UrduCoverage(int Total, int Done, bool LabelsDone, bool ShopNameDone)
{
    /// <summary>Names still waiting for a translation.</summary>
    public int Missing => Total - Done;

    /// <summary>True when printing in Urdu would give a sheet with nothing missing on it: every label
    /// the printer can be asked for, and the shop's own name. Anything short of this and the Urdu
    /// option stays off, because a slip with gaps in it is the thing the owner wants not to do.</summary>
    public bool ReadyToPrint => LabelsDone && ShopNameDone;
}
