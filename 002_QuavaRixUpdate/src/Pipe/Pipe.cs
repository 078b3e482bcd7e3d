/*
 * Defines the request and response messages of the update pipe, plus the status types and enums it
 * reports. A request names its op and fills only that op's payloads. A response pairs an ok flag
 * and error text with op-specific results. Both message classes are init-only and carry explicit
 * snake_case JSON names, while the other types here declare none.
 */
using System.Text.Json.Serialization;
using QuavaRix.Update.PrintHelper;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update.Pipe;

/// <summary>
/// One request on the pipe: <see cref="Op"/> names it, the other members carry what that op needs
/// and are null (or 0) otherwise.
/// </summary>
public sealed class PipeRequest
{
    [JsonPropertyName("op")]               public string Op { get; init; } = "";
    /// <summary>
    /// Stays 1 when the JSON omits protocol, because the initializer value is kept for missing
    /// properties.
    /// </summary>
    [JsonPropertyName("protocol")]         public int Protocol { get; init; } = 1;
    [JsonPropertyName("hello")]            public AppHello? Hello { get; init; }
    [JsonPropertyName("by")]               public string? By { get; init; }
    [JsonPropertyName("stage")]            public StageFromMainRequest? Stage { get; init; }
    [JsonPropertyName("whatsapp_message")] public WhatsAppHandOver? WhatsAppMessage { get; init; }
    [JsonPropertyName("whatsapp_policy")]  public WhatsAppPolicy? WhatsAppPolicy { get; init; }
    [JsonPropertyName("after")]            public long After { get; init; }
    [JsonPropertyName("id")]               public string? Id { get; init; }
}

/// <summary>
/// Status, PrintHelper, WhatsApp and WhatsAppResults stay null unless the op fills them; with
/// DefaultIgnoreCondition.Never the nulls are still written.
/// </summary>
public sealed class PipeResponse
{
    [JsonPropertyName("ok")]               public bool Ok { get; init; }
    [JsonPropertyName("error")]            public string? Error { get; init; }
    [JsonPropertyName("status")]           public UpdateStatus? Status { get; init; }
    [JsonPropertyName("close_for_update")] public bool CloseForUpdate { get; init; }
    [JsonPropertyName("accepted")]         public bool Accepted { get; init; }
    [JsonPropertyName("reason")]           public string? Reason { get; init; }
    [JsonPropertyName("print_helper")]     public PrintHelperPairing? PrintHelper { get; init; }
    [JsonPropertyName("whatsapp")]         public WhatsAppStatus? WhatsApp { get; init; }
    [JsonPropertyName("whatsapp_results")] public List<WhatsAppResult>? WhatsAppResults { get; init; }
    [JsonPropertyName("last")]             public long Last { get; init; }
}

public sealed class AvailableUpdate
{
    public string Version     { get; init; } = "";
    public string Notes       { get; init; } = "";
    public bool   Mandatory   { get; init; }

    /// <summary>
    /// Defaults to worker when not set.
    /// </summary>
    public string Source      { get; init; } = "worker";
    public string? State      { get; init; }

    public long Received    { get; init; }

    public long Size        { get; init; }

    /// <summary>
    /// Empty rather than null when unset, unlike the nullable State.
    /// </summary>
    public string InstallWhen { get; init; } = "";
}

public sealed class UpdateServiceStatus
{
    /// <summary>
    /// Settable, unlike the init-only types above, so one instance can be updated in place; it
    /// starts Idle and not available.
    /// </summary>
    public UpdatePhase Phase    { get; set; } = UpdatePhase.Idle;

    public bool Available { get; set; }
    public bool Mandatory { get; set; }
    public long Bytes      { get; set; }
    public long BytesTotal { get; set; }
}

/// <summary>
/// Members take the values 0 to 4 in declared order, so Idle is also the default value.
/// </summary>
public enum UpdatePhase
{
    Idle,
    Checking,
    Downloading,
    Required,
    Error,
}

public enum UpdateServiceAction
{
    /// <summary>
    /// None is 0 and so the default value.
    /// </summary>
    None,
    QuitAndInstall,
}
