using System.Text.Json.Serialization;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// The agent's status answer.
/// </summary>
public sealed record AgentView
{
    /// <summary>
    /// Defaults to "starting" when the answer has no status field.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "starting";

    [JsonPropertyName("qr")]
    public string? Qr { get; init; }

    /// <summary>
    /// Property names here follow the agent's JSON, which is camelCase, not snake_case like the
    /// state file.
    /// </summary>
    [JsonPropertyName("pairCode")]
    public string? PairCode { get; init; }

    [JsonPropertyName("me")]
    public string? Me { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// Reads false when the field is absent.
    /// </summary>
    [JsonPropertyName("linked")]
    public bool Linked { get; init; }
}

/// <summary>
/// A message the agent sent.
/// </summary>
public sealed record AgentSent
{
    /// <summary>
    /// Not initialized, so it stays null when the field is missing from the answer.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; }

    [JsonPropertyName("to")]
    public string To { get; init; }
}

/// <summary>
/// What the agent returns when it fails.
/// </summary>
public sealed record AgentError
{
    /// <summary>
    /// Error keeps whatever the agent sends. Message is optional.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}

/// <summary>
/// Body of a pair request.
/// </summary>
public sealed record AgentPairRequest
{
    /// <summary>
    /// Empty by default, so a request built without a phone serializes an empty string, not null.
    /// </summary>
    [JsonPropertyName("phone")]
    public string Phone { get; init; } = string.Empty;
}

/// <summary>
/// The agent's pair answer.
/// </summary>
public sealed record AgentCode
{
    /// <summary>
    /// Null if the agent leaves out "code".
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; init; }
}
