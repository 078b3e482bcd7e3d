using System;
namespace QuavaRix.Licensing;

/// <summary>
/// The outcome of evaluating licence state against a trusted clock.
/// </summary>
/// <param name="Status">Whether the app may run.</param>
/// <param name="TrustedNow">The instant the check was evaluated against.</param>
/// <param name="Expiry">Licence expiry; <c>null</c> for non-expiring states.</param>
/// <param name="DaysRemaining">Whole days until expiry; negative once expired, <c>null</c> when there is no expiry.</param>
/// <param name="InOfflineGrace">True when the licence has expired but is still inside its offline grace window.</param>
/// <param name="GraceEndsAt">End of the current offline grace window, when granted.</param>
public sealed record LicenceCheck(
    LicenceStatus Status,
    DateTimeOffset TrustedNow,
    DateTimeOffset? Expiry,
    int? DaysRemaining,
    bool InOfflineGrace,
    DateTimeOffset? GraceEndsAt)
{
    /// <summary><c>true</c> when the status permits opening the application.</summary>
    public bool IsActivated => Status == LicenceStatus.Activated;
}
