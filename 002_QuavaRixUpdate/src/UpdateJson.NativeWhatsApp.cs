using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;
using System.Text.Json.Serialization;

namespace QuavaRix.Update;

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
// WhatsApp (sugar modo Automático) — motor nativo en el host.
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
public sealed partial class UpdateJson : JsonSerializerContext;
