using System.Text.Json.Serialization;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// What the user has agreed to, and how they have agreed.
///
/// One switch for the machine: `enabled` is the machine-level off switch, kept
/// beside the consent timestamp and who gave it.
/// </summary>
public sealed record WhatsAppSettings
{
    /// <summary>
    /// Defaults to false when missing, so a fresh or unreadable file means off.
    /// </summary>
    [JsonPropertyName("enabled")]       public bool Enabled { get; init; }
    /// <summary>
    /// Null means consent was never recorded.
    /// </summary>
    [JsonPropertyName("accepted_at")]   public DateTimeOffset? AcceptedAt { get; init; }
    [JsonPropertyName("accepted_by")]   public string? AcceptedBy { get; init; }
    /// <summary>
    /// Records which Component directory the consent belongs to.
    /// </summary>
    [JsonPropertyName("component_version")]
    public string? ComponentVersion { get; init; }
}

public interface IWhatsAppSettingsStore
{
    WhatsAppSettings Read();
    void Write(WhatsAppSettings settings);
}
