namespace QuavaRix.Licensing;

/// <summary>
///   The state of the licence on this machine.
/// </summary>
public enum LicenceStatus
{
    /// <summary>No licence has been activated yet.</summary>
    NotActivated,

    /// <summary>The licence is active.</summary>
    Activated,

    /// <summary>The trial has run out.</summary>
    TrialExpired,

    /// <summary>The licence has expired.</summary>
    Expired,
}
