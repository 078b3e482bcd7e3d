/*
 * Holds the serializable update state and the last-install record, and declares the
 * source-generated System.Text.Json context for these and for the signing, pipe and WhatsApp
 * types. The context writes compact JSON and keeps null and default-valued properties in the
 * output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update;

/// <summary>
/// All members are settable and the strings start null; LogLevel starts at Info and the counters at
/// 0.
/// </summary>
public sealed class UpdateState
{
    public string? LastCheck      { get; set; }
    public string? RemoteVersion  { get; set; }
    public string? RemoteNotes    { get; set; }
    public bool    Mandatory      { get; set; }
    public LogLevel LogLevel      { get; set; } = LogLevel.Info;
    public long    BytesDownloaded { get; set; }

    /// <summary>
    /// Staging and pending-installer details are separate nullable members, so each can be set or
    /// cleared on its own.
    /// </summary>
    public string? StagedPath           { get; set; }
    public string? StagedVersion        { get; set; }
    public string? InstallWhen          { get; set; }
    public string? PendingInstaller     { get; set; }
    public int     PendingInstallerPid  { get; set; }

    public SignedRelease? Release { get; set; }

    public string? LastHistoryPurgeDate { get; set; }
}

/// <summary>
/// Version, Result and When are plain strings defaulting to empty, so the type enforces no set of
/// results and no time format.
/// </summary>
public sealed class LastInstall
{
    public string  Version { get; set; } = "";
    public string  Result  { get; set; } = "";
    public string  When    { get; set; } = "";
}

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[
 JsonSerializable(typeof(SignedRelease)), JsonSerializable(typeof(UpdateState)), JsonSerializable(typeof(LastInstall)),
 JsonSerializable(typeof(CheckRequest)), JsonSerializable(typeof(CheckAnswer)), JsonSerializable(typeof(ReportRequest)), JsonSerializable(typeof(UpdateCredentials)),
 JsonSerializable(typeof(PipeRequest)), JsonSerializable(typeof(PipeResponse)),
 JsonSerializable(typeof(UpdateServiceConfig)), JsonSerializable(typeof(InstalledRelease)),
 JsonSerializable(typeof(WhatsAppSettings)), JsonSerializable(typeof(WhatsAppQueueFile)),
 JsonSerializable(typeof(AgentView)), JsonSerializable(typeof(AgentSent)),
 JsonSerializable(typeof(AgentError)), JsonSerializable(typeof(AgentCode)),
 JsonSerializable(typeof(AgentPairRequest)), JsonSerializable(typeof(AgentNumberCheck)),
 JsonSerializable(typeof(AgentEvents)), JsonSerializable(typeof(AgentMessage))
]
public sealed partial class UpdateJson : JsonSerializerContext;
