using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace QuavaRix.Licensing;

/// <summary>
///   The outcome of a <c>GET /v1/ping</c>: the whole 200/401/403 decision table flattened
///   into rich data so a caller branches between distinct user-facing outcomes without
///   advancing or persisting anything. Only <see cref="PingOutcome.Locked"/> carries
///   user-visible messaging; <see cref="PingOutcome.TokenExpired"/> and
///   <see cref="PingOutcome.Offline"/> are plumbing the caller escalates (a silent
///   re-activation) or absorbs (grace from the last good ping). Carries no token.
/// </summary>
///
/// <param name="Outcome">Which of the four outcomes this is.</param>
/// <param name="Facts">The verified facts on <see cref="PingOutcome.Ok"/>, else absent.</param>
/// <param name="Lock">The hard-lock reason on <see cref="PingOutcome.Locked"/>, else absent.</param>
/// <param name="Offline">Why no verdict was possible on <see cref="PingOutcome.Offline"/>, else absent.</param>
/// <param name="Message">Human-readable detail, present on <see cref="PingOutcome.Locked"/> and <see cref="PingOutcome.Offline"/>.</param>
/// <param name="StatusCode">The raw HTTP status, present on <see cref="PingOutcome.Locked"/> and <see cref="PingOutcome.Offline"/>; <see langword="null"/> for transport failures.</param>
/// <param name="ErrorCode">The raw machine-readable error code from the server, or <see langword="null"/> when absent.</param>
public sealed record PingResult(
    PingOutcome Outcome,
    PingFacts? Facts = null,
    LockReason? Lock = null,
    OfflineReason? Offline = null,
    string? Message = null,
    int? StatusCode = null,
    string? ErrorCode = null)
{
    /// <summary>True when the ping verified the licence: the caller may advance and persist.</summary>
    [MemberNotNullWhen(true, nameof(Facts))]
    public bool IsOk => Outcome == PingOutcome.Ok && Facts is not null;

    /// <summary>
    ///   Maps a transport or envelope failure to the matching outcome: a recognised 403 lock
    ///   code is a <see cref="PingOutcome.Locked"/>; a 401 is <see cref="PingOutcome.TokenExpired"/>;
    ///   everything else, an unrecognised 403 included, is offline.
    /// </summary>
    ///
    /// <param name="error">The failure; it carries the raw status and code.</param>
    internal static PingResult FromError(ApiError error)
    {
        var status = error.StatusCode;
        // A 403 is checked before the error kind because it splits into a hard lock or an offline
        // outcome by its code alone.
        if (status == (int)HttpStatusCode.Forbidden)
        {
            // Only these three codes lock. Any other code, null included, maps to null and ends
            // offline, so an unrecognised 403 never hard-locks the user.
            var lockReason = error.Code switch
            {
                "trial_expired" => LockReason.TrialExpired,
                "license_expired" => LockReason.LicenceExpired,
                "license_suspended" => LockReason.LicenceSuspended,
                _ => (LockReason?)null,
            };
            // The raw status and code are kept on both branches so an unknown 403 can still be
            // surfaced to the caller.
            return lockReason is { } reason
                ? new PingResult(PingOutcome.Locked, Lock: reason, Message: error.Message, StatusCode: status, ErrorCode: error.Code)
                : new PingResult(PingOutcome.Offline, Offline: OfflineReason.UnknownForbidden, Message: error.Message, StatusCode: status, ErrorCode: error.Code);
        }

        // A 401 sets neither Lock nor Offline; the caller escalates it to a silent re-activation
        // rather than showing a message.
        if (status == (int)HttpStatusCode.Unauthorized)
        {
            return new PingResult(PingOutcome.TokenExpired, Message: error.Message, StatusCode: status, ErrorCode: error.Code);
        }

        // The kind is read only after the 401 and 403 checks. Every other HTTP status, and an
        // invalid body, falls to ServerError.
        OfflineReason reasonKind = error.Kind switch
        {
            ApiErrorKind.Timeout => OfflineReason.Timeout,
            ApiErrorKind.Tls => OfflineReason.Tls,
            ApiErrorKind.Network => OfflineReason.Network,
            _ => OfflineReason.ServerError,
        };
        // StatusCode stays null here for transport failures, since no HTTP answer arrived.
        return new PingResult(PingOutcome.Offline, Offline: reasonKind, Message: error.Message, StatusCode: status, ErrorCode: error.Code);
    }
}
