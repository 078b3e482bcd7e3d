using System.Text.Json.Serialization;

namespace QuavaRix.Update.Pipe;

/// <summary>
/// Token is sent with every request; Culture is optional and null when the caller gives none.
/// </summary>
public sealed class PipeRequest
{
    public string Token   { get; set; } = "";
    public string Command { get; set; } = "";

    public string? Culture { get; set; }
}

/// <summary>
/// Status, Action and Update stay null unless the command fills them; with
/// DefaultIgnoreCondition.Never the nulls are still written.
/// </summary>
public sealed class PipeResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public UpdateServiceStatus? Status { get; set; }
    public UpdateServiceAction? Action { get; set; }
    public AvailableUpdate? Update { get; set; }
    public LogLevel LogLevel { get; set; } = LogLevel.Info;
}

public sealed class AvailableUpdate
{
    public string Version     { get; init; } = "";
    public string Notes       { get; init; } = "";
    public bool   Mandatory   { get; init; }

    /// <summary>
    /// Defaults to "worker" when the producer sets no source.
    /// </summary>
    public string Source      { get; init; } = "worker";
    public string? State      { get; init; }

    /// <summary>
    /// Received and Size are 64-bit so large packages and full timestamps do not overflow.
    /// </summary>
    public long Received    { get; init; }

    public long Size        { get; init; }

    public string InstallWhen { get; init; } = "";
}

public sealed class UpdateServiceStatus
{
    /// <summary>
    /// Enum members serialize as numbers under the shown options, so reordering UpdatePhase or
    /// UpdateServiceAction changes the stored values.
    /// </summary>
    public UpdatePhase Phase    { get; set; } = UpdatePhase.Idle;

    public bool Available { get; set; }
    public bool Mandatory { get; set; }
    public long Bytes      { get; set; }
    public long BytesTotal { get; set; }
}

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
    None,
    QuitAndInstall,
}
