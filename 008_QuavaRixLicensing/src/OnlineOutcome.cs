namespace QuavaRix.Licensing;

/// <summary>
///   What the online part of a licence check came to.
/// </summary>
public enum OnlineOutcome
{
    /// <summary>No online check was made.</summary>
    NotAttempted,

    /// <summary>The licence was verified online.</summary>
    Verified,

    /// <summary>The licence was re-activated.</summary>
    Reactivated,

    /// <summary>A re-activation was tried and failed.</summary>
    ReactivationFailed,

    /// <summary>The server could not be reached.</summary>
    Offline,

    /// <summary>The server locked the licence.</summary>
    Locked,
}
