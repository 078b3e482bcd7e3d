namespace QuavaRix.Counters.Host;

/// <summary>One till that is currently linked in - a live session. <c>Since</c> is when this link came
/// up, so the operator can see how long a till has been connected; <c>LastHeard</c> is when it was last
/// heard from.</summary>
public sealed record ConnectedTill(
    string LinkId,
    string CounterId,
    string Name,
    string Tag,
    string Address,
    bool IsLegacy,
    string AppVersion,
    DateTimeOffset Since,
    DateTimeOffset LastHeard);
