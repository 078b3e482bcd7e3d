using System.Text.Json.Serialization;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// POS → agent.
///
/// <see cref="Id"/> is assigned by POS so it can refer to the hand-over rather
/// than to the file. The message goes to <see cref="To"/>, with an optional
/// <see cref="Attachment"/> of the given <see cref="Kind"/>.
/// </summary>
public sealed record WhatsAppHandOver
{
    /// <summary>
    /// Empty defaults mean a missing field deserializes as an empty string rather than null.
    /// </summary>
    [JsonPropertyName("id")]         public string Id { get; init; } = "";
    [JsonPropertyName("to")]         public string To { get; init; } = "";
    [JsonPropertyName("text")]       public string Text { get; init; } = "";
    /// <summary>
    /// Defaults to "text", so a hand-over without kind is treated as a plain message.
    /// </summary>
    [JsonPropertyName("kind")]       public string Kind { get; init; } = "text";
    /// <summary>
    /// Attachment and FileName are both optional and null when no file is sent.
    /// </summary>
    [JsonPropertyName("attachment")] public string? Attachment { get; init; }
    [JsonPropertyName("file_name")]  public string? FileName { get; init; }
}
