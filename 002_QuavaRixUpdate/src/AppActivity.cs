namespace QuavaRix.Update;

/// <summary>
/// What QuavaRix last said about itself.
/// </summary>
public sealed record AppActivity(
    DateTimeOffset HeardAt,
    DateTimeOffset? LastActivityUtc,
    bool Busy,
    string AppVersion,
    string Role);
