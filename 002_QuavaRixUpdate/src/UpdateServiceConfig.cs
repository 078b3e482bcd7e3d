using System.Text.Json.Serialization;

namespace QuavaRix.Update;

/// <summary>An absent or unreadable config simply means the documented defaults remain in force.</summary>
public sealed record UpdateServiceConfig
{
    [JsonPropertyName("endpoint")] public string? Endpoint { get; init; }
    [JsonPropertyName("channel")] public string? Channel { get; init; }
    [JsonPropertyName("night_start")] public string? NightStart { get; init; }
    [JsonPropertyName("night_end")] public string? NightEnd { get; init; }
    /// <summary>
    /// These print helper and port fields are read here but not applied by UpdateOptions.With.
    /// </summary>
    [JsonPropertyName("print_helper")] public bool? PrintHelper { get; init; }
    [JsonPropertyName("print_helper_port")] public int? PrintHelperPort { get; init; }
    [JsonPropertyName("print_helper_origins")] public List<string>? PrintHelperOrigins { get; init; }
    [JsonPropertyName("whatsapp_port")] public int? WhatsAppPort { get; init; }
    /// <summary>The Node runtime and script of the WhatsApp agent, when not the installed component's.</summary>
    [JsonPropertyName("whatsapp_node")] public string? WhatsAppNode { get; init; }
    [JsonPropertyName("whatsapp_script")] public string? WhatsAppScript { get; init; }
    /// <summary>Use the plain stand-ins of stubs/windows-host for the parts only Windows has.</summary>
    [JsonPropertyName("stand_ins")] public bool? StandIns { get; init; }

    public static UpdateServiceConfig? Read(string path)
    {
        try
        {
            // A missing file yields null rather than an empty config, so callers cannot tell
            // absent from unreadable.
            return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<UpdateServiceConfig>(File.ReadAllText(path), UpdateJson.Default.UpdateServiceConfig) : null;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
