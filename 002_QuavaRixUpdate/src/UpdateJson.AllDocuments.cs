using System.Text.Json.Serialization;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update;

/// <summary>
/// Source generated serializer for everything the update tools read and
/// write as JSON: the server's requests and answers, the signed manifest, the
/// pipe messages, the configuration files, the state file on disk and the
/// WhatsApp agent's messages.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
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
}
