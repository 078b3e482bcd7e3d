using System.Diagnostics.CodeAnalysis;

namespace QuavaRix.Licensing;

/// <summary>
/// The outcome of an activation attempt. On failure it carries the HTTP
/// status and error code so the caller can tell a server-enforced refusal
/// apart from an ordinary transport error.
/// </summary>
public sealed record ActivationResult(
    ActivationOutcome Outcome,
    string? Message,
    ActivationGrant? Grant = null,
    int? StatusCode = null,
    string? ErrorCode = null,
    string? ClaimedAt = null)
{
    public const string NotFoundForProductText = "Invalid or expired license key.";
    public const string MachineTransferredCode = "machine_transferred";

    /// <summary>
    /// Lets callers read Grant without a null check once IsSuccess is true. A Success outcome with
    /// no grant still reports false.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Grant))]
    public bool IsSuccess => Outcome == ActivationOutcome.Success && Grant is not null;

    public string? ProductSlug { get; init; }

    /// <summary>The key is unknown for this product (422 with the not-found text).</summary>
    public bool IsNotFoundForProduct =>
        Outcome == ActivationOutcome.InvalidKey
        && StatusCode == 422
        && string.Equals(ErrorCode, NotFoundForProductText, StringComparison.Ordinal);

    public static ActivationResult Succeeded(ActivationGrant grant) =>
        new(ActivationOutcome.Success, null, grant);

    /// <summary>Map an API error onto the specific activation outcome.</summary>
    internal static ActivationResult FromError(ApiError error, string? claimedAt = null)
    {
        string message = error.Message;
        // Arms are tried in order. Explicit codes win over status checks, so a 403 or 422 carrying
        // a known code keeps its specific outcome. Any other 422 becomes InvalidKey before the
        // suspension text is looked at.
        var outcome = error switch
        {
            { Code: "machine_limit_reached" } => ActivationOutcome.MachineLimitReached,
            { Code: MachineTransferredCode } => ActivationOutcome.MachineTransferred,
            { StatusCode: 403 } when message.Contains("machine_limit", StringComparison.Ordinal)
                => ActivationOutcome.MachineLimitReached,
            { Code: "trial_already_used" } => ActivationOutcome.TrialAlreadyUsed,
            { Code: "trial_machine_mismatch" } => ActivationOutcome.TrialMachineMismatch,
            { StatusCode: 422 } => ActivationOutcome.InvalidKey,
            { StatusCode: 403 } when IsSuspensionText(message) => ActivationOutcome.Suspended,
            _ when message.Contains("internet", StringComparison.Ordinal)
                || message.Contains("unreachable", StringComparison.Ordinal) => ActivationOutcome.NoInternet,
            _ => ActivationOutcome.ServerError,
        };
        // The raw status and code are kept so IsNotFoundForProduct can compare ErrorCode against
        // the not-found text.
        return new ActivationResult(outcome, message, null, error.StatusCode, error.Code, claimedAt);
    }

    private static bool IsSuspensionText(string message) =>
        message.Contains("suspended", StringComparison.OrdinalIgnoreCase)
        || message.Contains("revoked", StringComparison.OrdinalIgnoreCase);
}
