namespace QuavaRix.Update;

using System.Text.Json.Serialization;
using QuavaRix.Update.Signing;

/// <summary>A release the server offers this PC.</summary>
public sealed record OfferedRelease
{
    [JsonPropertyName("release_id")]
    public string ReleaseId { get; init; } = "";

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    /// <summary>The signed statement of the installer; verified before anything is fetched.</summary>
    [JsonPropertyName("signed")]
    public SignedRelease Signed { get; init; } = new();

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; init; }

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = "stable";

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; init; }
}

/// <summary>Something the update did, waiting to be told to the server.</summary>
public sealed record UpdateReport
{
    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("release_id")]
    public string? ReleaseId { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("from_version")]
    public string? FromVersion { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("log")]
    public string? Log { get; init; }

    [JsonPropertyName("at")]
    public DateTimeOffset At { get; init; }
}

/// <summary>One report as it is sent: who this PC is, and what happened.</summary>
public sealed record ReportRequest
{
    [JsonPropertyName("product")]
    public string Product { get; init; } = "quavarix";

    [JsonPropertyName("install_id")]
    public string InstallId { get; init; } = "";

    [JsonPropertyName("machine_id")]
    public string MachineId { get; init; } = "";

    [JsonPropertyName("role")]
    public string Role { get; init; } = PcRoles.Single;

    [JsonPropertyName("license_key")]
    public string LicenseKey { get; init; } = "";

    [JsonPropertyName("legacy_token")]
    public string LegacyToken { get; init; } = "";

    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("release_id")]
    public string? ReleaseId { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("from_version")]
    public string? FromVersion { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("log")]
    public string? Log { get; init; }

    [JsonPropertyName("at")]
    public DateTimeOffset At { get; init; }
}

/// <summary>A main counter hands a till the installer it has already verified.</summary>
public sealed record StageFromMainRequest
{
    [JsonPropertyName("release")]
    public SignedRelease Release { get; init; } = new();

    /// <summary>Where the installer is, on the main counter's share.</summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = "";
}

/// <summary>An installed release kept for the tills: its signed statement and notes.</summary>
public sealed record InstalledRelease
{
    [JsonPropertyName("release")]
    public SignedRelease Release { get; init; } = new();

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = "";
}
