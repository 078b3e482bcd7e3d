namespace QuavaRix.Licensing;

/// <summary>
///   Whether the app may start.
/// </summary>
public enum LaunchDecision
{
    /// <summary>No licence has been activated yet.</summary>
    NotActivated,

    /// <summary>The app may be used.</summary>
    Unlocked,

    /// <summary>The app is locked.</summary>
    Locked,
}
