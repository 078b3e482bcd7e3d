using System.Text.Json.Serialization;

namespace QuavaRix.Update;

/// <summary>
/// Source-generated JSON: no reflection-based serialization.
/// Members are matched by their declared names, so the serialized types
/// carry their wire names themselves.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(QuavaRix.Update.Signing.SignedRelease))]
[JsonSerializable(typeof(UpdateState))]
[JsonSerializable(typeof(LastInstall))]
[JsonSerializable(typeof(CheckRequest))]
[JsonSerializable(typeof(CheckAnswer))]
[JsonSerializable(typeof(ReportRequest))]
[JsonSerializable(typeof(UpdateCredentials))]
[JsonSerializable(typeof(QuavaRix.Update.Pipe.PipeRequest))]
[JsonSerializable(typeof(QuavaRix.Update.Pipe.PipeResponse))]
[JsonSerializable(typeof(UpdateServiceConfig))]
[JsonSerializable(typeof(InstalledRelease))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.WhatsAppSettings))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.WhatsAppQueueFile))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentView))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentSent))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentError))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentCode))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentPairRequest))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentNumberCheck))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentEvents))]
[JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentMessage))]
public sealed partial class UpdateJson : JsonSerializerContext;
