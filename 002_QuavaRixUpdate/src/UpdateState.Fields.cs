using System.Text.Json.Serialization;

namespace QuavaRix.Update;

/// <summary>
/// Everything the updater remembers between runs, on the machine it runs on.
/// </summary>
public sealed record UpdateState
{
    /// <summary>When the updater last checked.</summary>
    [JsonPropertyName("last_check")]
    public DateTimeOffset? LastCheck { get; init; }

    /// <summary>The last check that actually reached the server.</summary>
    [JsonPropertyName("last_check_ok")]
    public DateTimeOffset? LastCheckOk { get; init; }

    /// <summary>When the updater is next due to check.</summary>
    [JsonPropertyName("next_check")]
    public DateTimeOffset? NextCheck { get; init; }

    /// <summary>Why the most recent check failed, if it did.</summary>
    [JsonPropertyName("check_error")]
    public string? CheckError { get; init; }

    /// <summary>The role this unit plays.</summary>
    [JsonPropertyName("role")]
    public string? Role { get; init; }

    /// <summary>A standing condition the operator needs to act on.</summary>
    [JsonPropertyName("problem")]
    public string? Problem { get; init; }

    /// <summary>The release the server most recently offered.</summary>
    [JsonPropertyName("pending")]
    public PendingRelease? Pending { get; init; }

    /// <summary>The install that was last requested.</summary>
    [JsonPropertyName("request")]
    public InstallRequest? Request { get; init; }

    /// <summary>An install that is under way.</summary>
    [JsonPropertyName("installing")]
    public InstallAttempt? Installing { get; init; }

    /// <summary>What the last install did.</summary>
    [JsonPropertyName("last_install")]
    public LastInstall? LastInstall { get; init; }

    /// <summary>
    /// Starts as an empty list, so a state file written before this key existed still reads without
    /// a null list. An explicit null in the file is not covered by this default.
    /// </summary>
    [JsonPropertyName("skipped")]
    public List<string> Skipped { get; init; } = [];

    /// <summary>
    /// Also defaults to empty when the key is absent. Keys use the default ordinal comparer, so
    /// entries differing only in case are counted separately. The integer values are serialized
    /// exactly as stored, with no bounds enforced here.
    /// </summary>
    [JsonPropertyName("failures")]
    public Dictionary<string, int> Failures { get; init; } = [];

    /// <summary>The server asked for slower checking, until here.</summary>
    [JsonPropertyName("retry_after")]
    public DateTimeOffset? RetryAfter { get; init; }

    /// <summary>The signatures already refused.</summary>
    [JsonPropertyName("refused_signatures")]
    public List<string> RefusedSignatures { get; init; } = [];

    /// <summary>The reports that have not reached the server yet.</summary>
    [JsonPropertyName("reports")]
    public List<UpdateReport> Reports { get; init; } = [];
}
