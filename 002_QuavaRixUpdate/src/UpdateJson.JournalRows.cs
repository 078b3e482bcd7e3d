using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update;

// One source-generated context for every System.Text.Json use in the Update service — wire
// contracts, the signed release document and the WhatsApp journal rows. Source generation keeps
// the JSON metadata trimmable and nails the snake_case property names (wa_id) explicitly.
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
public sealed partial class UpdateJson : JsonSerializerContext;
