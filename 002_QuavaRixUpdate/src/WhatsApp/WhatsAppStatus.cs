using System.Text.Json.Serialization;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// Agent → POS.
///
/// Everything POS knows about the agent arrives in this file;
/// <see cref="State"/>/<see cref="Problem"/> say what the agent believes.
/// </summary>
public sealed record WhatsAppStatus
{
    /// <summary>
    /// Defaults to "off" so a status written before any state is known never claims to be running.
    /// </summary>
    [JsonPropertyName("state")]    public string State { get; init; } = "off";
    [JsonPropertyName("enabled")]  public bool Enabled { get; init; }
    [JsonPropertyName("accepted_at")] public DateTimeOffset? AcceptedAt { get; init; }
    [JsonPropertyName("version")]  public string? Version { get; init; }
    [JsonPropertyName("received")] public long Received { get; init; }
    [JsonPropertyName("size")]     public long Size { get; init; }
    /// <summary>
    /// Nullable because there is nothing to report until the agent is listening.
    /// </summary>
    [JsonPropertyName("port")]     public int? Port { get; init; }
    /// <summary>
    /// The token travels with the port in the same status file.
    /// </summary>
    [JsonPropertyName("token")]    public string? Token { get; init; }

    /// <summary>Human sentence for whichever of the states needs one.</summary>
    [JsonPropertyName("problem")]  public string? Problem { get; init; }

    /// <summary>
    /// Waiting and SentToday let POS show the queue against the daily limit.
    /// </summary>
    [JsonPropertyName("waiting")]  public int Waiting { get; init; }
    [JsonPropertyName("sent_today")] public int SentToday { get; init; }
}
