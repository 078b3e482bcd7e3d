namespace QuavaRix.Licensing;

/// <summary>
///   The four outcomes of a ping.
/// </summary>
public enum PingOutcome
{
    /// <summary>The licence was verified.</summary>
    Ok,

    /// <summary>The token is no longer accepted.</summary>
    TokenExpired,

    /// <summary>The licence is hard-locked; see <see cref="LockReason"/>.</summary>
    Locked,

    /// <summary>No verdict was possible; see <see cref="OfflineReason"/>.</summary>
    Offline,
}
