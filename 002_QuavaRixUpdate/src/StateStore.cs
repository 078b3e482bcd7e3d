using System.Text.Json.Serialization;
using QuavaRix.Update.Signing;

namespace QuavaRix.Update;

/// <summary>
/// A signed release waiting to be installed.
/// </summary>
public sealed record PendingRelease
{
    [JsonPropertyName("release_id")]
    public string ReleaseId { get; init; } = "";

    /// <summary>
    /// A missing "release" key leaves this default instance, so Version can still be read.
    /// </summary>
    [JsonPropertyName("release")]
    public SignedRelease Release { get; init; } = new();

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = "";

    /// <summary>
    /// A missing "channel" key reads as "stable".
    /// </summary>
    [JsonPropertyName("channel")]
    public string Channel { get; init; } = "stable";

    /// <summary>Where the package is hosted.</summary>
    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; init; }

    /// <summary>How the release arrived; "cloud" unless set otherwise.</summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "cloud";

    [JsonPropertyName("received")]
    public long Received { get; init; }

    /// <summary>
    /// Path of the extracted payload. Null means not staged yet.
    /// </summary>
    [JsonPropertyName("staged_path")]
    public string? StagedPath { get; init; }

    /// <summary>
    /// Read from the signed release and never serialized, so it cannot disagree with the version
    /// the release carries.
    /// </summary>
    [JsonIgnore]
    public string Version => Release.Version;

    /// <summary>
    /// Only null means unstaged, so an empty StagedPath still counts as staged.
    /// </summary>
    [JsonIgnore]
    public bool IsStaged => StagedPath is not null;
}

/// <summary>
/// The install request: who asked for the install and when.
/// </summary>
public sealed record InstallRequest
{
    [JsonPropertyName("by")]
    public string By { get; init; } = "";

    /// <summary>
    /// A missing "at" key leaves DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("at")]
    public DateTimeOffset At { get; init; }
}

/// <summary>
/// The attempt in flight, with the restore point to roll back to.
/// </summary>
public sealed record InstallAttempt
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("previous_version")]
    public string PreviousVersion { get; init; } = "";

    [JsonPropertyName("release_id")]
    public string ReleaseId { get; init; } = "";

    [JsonPropertyName("started")]
    public DateTimeOffset Started { get; init; }

    [JsonPropertyName("restore_point")]
    public string RestorePoint { get; init; } = "";
}

/// <summary>
/// What the last install produced, and whether it has been confirmed.
/// </summary>
public sealed record LastInstall
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("previous_version")]
    public string PreviousVersion { get; init; } = "";

    [JsonPropertyName("release_id")]
    public string ReleaseId { get; init; } = "";

    [JsonPropertyName("installed")]
    public DateTimeOffset Installed { get; init; }

    /// <summary>
    /// A missing "confirmed" key reads as false, so the install counts as unconfirmed.
    /// </summary>
    [JsonPropertyName("confirmed")]
    public bool Confirmed { get; init; }
}
