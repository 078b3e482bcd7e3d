/*
 * Models an update release waiting to be installed, read and written as JSON under snake_case
 * names; the version comes from the embedded signed release, and a non-empty staged path marks it
 * as staged.
 */
using System.Text.Json.Serialization;
using QuavaRix.Update.Signing;

namespace QuavaRix.Update;

public sealed class PendingRelease
{
    [JsonPropertyName("release_id")]
    public string? ReleaseId       { get; init; }
    [JsonPropertyName("release")]
    public SignedRelease Release   { get; init; } = null!;
    [JsonPropertyName("mandatory")]
    public bool    Mandatory       { get; init; }
    [JsonPropertyName("notes")]
    public string  Notes           { get; init; } = "";
    [JsonPropertyName("channel")]
    public string  Channel         { get; init; } = "";
    [JsonPropertyName("download_url")]
    public string? DownloadUrl     { get; init; }
    [JsonPropertyName("source")]
    public string  Source          { get; init; } = "";
    [JsonPropertyName("received")]
    public long    Received        { get; init; }
    [JsonPropertyName("staged_path")]
    public string? StagedPath      { get; init; }

    [JsonIgnore]
    public string  Version  => Release.Version;
    [JsonIgnore]
    public bool    IsStaged => !string.IsNullOrEmpty(StagedPath);
}
