using System.Text.Json.Serialization;

namespace QuavaRix.Update;

/// <summary>
/// Compile-time JSON metadata for the update service process.
/// One context carries everything the service serialises & deserialises.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(Signing.SignedRelease))]
[JsonSerializable(typeof(UpdateState))]
[JsonSerializable(typeof(LastInstall))]
[JsonSerializable(typeof(CheckRequest))]
[JsonSerializable(typeof(CheckAnswer))]
[JsonSerializable(typeof(ReportRequest))]
[JsonSerializable(typeof(UpdateCredentials))]
[JsonSerializable(typeof(Pipe.PipeRequest))]
[JsonSerializable(typeof(Pipe.PipeResponse))]
[JsonSerializable(typeof(UpdateServiceConfig))]
[JsonSerializable(typeof(InstalledRelease))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.WhatsAppSettings))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.WhatsAppQueueFile))]
[JsonSerializable(typeof(WhatsApp.AgentView))]
[JsonSerializable(typeof(WhatsApp.AgentSent))]
[JsonSerializable(typeof(WhatsApp.AgentError))]
[JsonSerializable(typeof(WhatsApp.AgentCode))]
[JsonSerializable(typeof(WhatsApp.AgentPairRequest))]
[JsonSerializable(typeof(WhatsApp.AgentNumberCheck))]
[JsonSerializable(typeof(WhatsApp.AgentEvents))]
[JsonSerializable(typeof(WhatsApp.AgentMessage))]
public sealed partial class UpdateJson : JsonSerializerContext;
