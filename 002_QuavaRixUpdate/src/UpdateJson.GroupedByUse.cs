using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update;

[JsonSourceGenerationOptions(
    WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
// Relay envelopes
[JsonSerializable(typeof(SignedRelease))]
// Lokal dosyalar
[JsonSerializable(typeof(UpdateState))]
[JsonSerializable(typeof(LastInstall))]
// Relays
[JsonSerializable(typeof(CheckRequest))]
[JsonSerializable(typeof(CheckAnswer))]
[JsonSerializable(typeof(ReportRequest))]
[JsonSerializable(typeof(UpdateCredentials))]
// Pipe protokolu
[JsonSerializable(typeof(PipeRequest))]
[JsonSerializable(typeof(PipeResponse))]
// Service yazi/okuma
[JsonSerializable(typeof(UpdateServiceConfig))]
[JsonSerializable(typeof(InstalledRelease))]
// WhatsApp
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
