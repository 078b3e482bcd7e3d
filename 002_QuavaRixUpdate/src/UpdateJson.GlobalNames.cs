/*
 * Builds a System.Text.Json source-generation context, so the update, signing, pipe, configuration
 * and WhatsApp agent types listed below are serialized through metadata generated at compile time
 * instead of runtime reflection. The generator fills in the empty partial class below. It adds a
 * Default instance and one typed-info property per serializable type, which can be passed to
 * JsonSerializer. A type that is neither listed nor reachable from a listed type's members gets no
 * generated metadata, so adding a new message type requires a new attribute here.
 */
namespace QuavaRix.Update;

// With WriteIndented false, output is compact with no line breaks. With IgnoreCondition.Never,
// every property is written even when null or default, unless a property's own attribute overrides
// it.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.Signing.SignedRelease))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.UpdateState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.LastInstall))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.CheckRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.CheckAnswer))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.ReportRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.UpdateCredentials))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.Pipe.PipeRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.Pipe.PipeResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.UpdateServiceConfig))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.InstalledRelease))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.WhatsAppSettings))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.AgentView))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.AgentSent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.AgentError))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.AgentCode))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.AgentPairRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.AgentNumberCheck))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.AgentEvents))]
[System.Text.Json.Serialization.JsonSerializable(typeof(global::QuavaRix.Update.WhatsApp.AgentMessage))]
public sealed partial class UpdateJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
