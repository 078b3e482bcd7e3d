namespace QuavaRix.Update
{
    /// <summary>
    /// Contexto de source generation con todos los tipos que el servicio de
    /// actualización serializa y deserializa.
    /// </summary>
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.Signing.SignedRelease))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.UpdateState))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.LastInstall))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.CheckRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.CheckAnswer))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.ReportRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.UpdateCredentials))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.Pipe.PipeRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.Pipe.PipeResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.UpdateServiceConfig))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.InstalledRelease))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.WhatsAppSettings))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.WhatsAppQueueFile))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentView))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentSent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentError))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentCode))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentPairRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentNumberCheck))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentEvents))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(QuavaRix.Update.WhatsApp.AgentMessage))]
    public sealed partial class UpdateJson : System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
