using System;

namespace QuavaRix.Licensing;

/// <summary>
/// Everything the shell needs to render the screen: the verdict, which
/// inputs produced it, and the user-facing message. <see cref="IsUnlocked"/>
/// is true only for the <see cref="LaunchDecision.Unlocked"/> verdict.
/// </summary>
public sealed record LicenceGateResult(
    LaunchDecision Decision,
    LicenceCheck Local,
    OnlineOutcome Online = OnlineOutcome.NotAttempted,
    LockReason? Lock = null,
    string? Message = null,
    PingResult? Ping = null,
    ActivationResult? Reactivation = null,
    TimeSpan? ClockDrift = null,
    bool ClockDriftWarning = false)
{
    /// <summary>
    /// Derived from Decision alone: a Lock, Message or ClockDriftWarning never changes it, so
    /// callers must check them separately.
    /// </summary>
    public bool IsUnlocked => Decision == LaunchDecision.Unlocked;
}
