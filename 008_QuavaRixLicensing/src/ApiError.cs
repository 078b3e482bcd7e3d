using System.Text.Json;

namespace QuavaRix.Licensing;

/// <summary>
/// A failed API call: transport-level (no usable reply) or a server answer
/// carrying a status and an error code.
/// </summary>
public sealed record ApiError(ApiErrorKind Kind, int? StatusCode, string? Code, string Message)
{
    internal JsonElement Body { get; init; }

    public bool IsBackupSubscriptionExpired => Code == "backup_subscription_expired";

    /// <summary>
    /// Kinds with no usable server reply. Any other kind carries a server answer.
    /// </summary>
    public bool IsTransport =>
        Kind is ApiErrorKind.Network or ApiErrorKind.Timeout or ApiErrorKind.InvalidResponse;
}
