using System.Text.Json.Serialization;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// How the messages are delivered: pause between messages, a daily limit and
/// quiet hours. The agent clamps on read rather than trusting what it finds in
/// the file.
/// </summary>
public sealed record WhatsAppPolicy
{
    /// <summary>
    /// Defaults lie inside the Clamped ranges, so an absent file behaves as if it had been clamped.
    /// </summary>
    [JsonPropertyName("pause_seconds")] public int PauseSeconds { get; init; } = 20;
    [JsonPropertyName("daily_limit")]   public int DailyLimit { get; init; } = 200;
    [JsonPropertyName("quiet_from")]    public int QuietFrom { get; init; } = 22;
    [JsonPropertyName("quiet_until")]   public int QuietUntil { get; init; } = 8;

    /// <summary>Clamped once where the file is read, so nothing downstream has
    /// to re-check the values.</summary>
    public WhatsAppPolicy Clamped() => this with
    {
        PauseSeconds = Math.Clamp(PauseSeconds, 10, 120),
        DailyLimit = Math.Clamp(DailyLimit, 1, 1000),
        QuietFrom = Math.Clamp(QuietFrom, 0, 23),
        QuietUntil = Math.Clamp(QuietUntil, 0, 23),
    };

    /// <summary>Equal bounds mean no quiet hours, not an empty one.</summary>
    public bool IsQuiet(int hour) =>
        QuietFrom != QuietUntil &&
        (QuietFrom < QuietUntil
            ? hour >= QuietFrom && hour < QuietUntil
            : hour >= QuietFrom || hour < QuietUntil);   // wraps midnight
}
