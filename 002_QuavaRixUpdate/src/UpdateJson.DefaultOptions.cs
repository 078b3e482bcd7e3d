/*
 * Registers the listed types, including signed releases, update state, check and report messages,
 * pipe requests and responses, service config, WhatsApp settings and agent messages, with a
 * System.Text.Json source-generation context, so serialization uses generated metadata. The
 * attribute settings serialize every property and write compact output, and the static options
 * field repeats those settings for the Default instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update;

[JsonSourceGenerationOptions(
	DefaultIgnoreCondition = JsonIgnoreCondition.Never,
	WriteIndented = false)]
[JsonSerializable(typeof(SignedRelease))]
[JsonSerializable(typeof(UpdateState))]
[JsonSerializable(typeof(LastInstall))]
[JsonSerializable(typeof(CheckRequest))]
[JsonSerializable(typeof(CheckAnswer))]
[JsonSerializable(typeof(ReportRequest))]
[JsonSerializable(typeof(UpdateCredentials))]
[JsonSerializable(typeof(PipeRequest))]
[JsonSerializable(typeof(PipeResponse))]
[JsonSerializable(typeof(UpdateServiceConfig))]
[JsonSerializable(typeof(InstalledRelease))]
[JsonSerializable(typeof(WhatsAppSettings))]
[JsonSerializable(typeof(WhatsAppQueueFile))]
[JsonSerializable(typeof(AgentView))]
[JsonSerializable(typeof(AgentSent))]
[JsonSerializable(typeof(AgentError))]
[JsonSerializable(typeof(AgentCode))]
[JsonSerializable(typeof(AgentPairRequest))]
[JsonSerializable(typeof(AgentNumberCheck))]
[JsonSerializable(typeof(AgentEvents))]
[JsonSerializable(typeof(AgentMessage))]
public sealed partial class UpdateJson : JsonSerializerContext
{
    /// <summary>Opciones con los MISMOS defaults de la serialización AOT
    /// (todas las properties, sin sangría). Se crea en el initializer literal.</summary>
    private static readonly JsonSerializerOptions s_defaultOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    /// <summary>
    /// Passes a copy built with the JsonSerializerOptions copy constructor, so the context is tied
    /// to that copy rather than to the shared static field.
    /// </summary>
    public static UpdateJson Default { get; } = new(new JsonSerializerOptions(s_defaultOptions));
}
