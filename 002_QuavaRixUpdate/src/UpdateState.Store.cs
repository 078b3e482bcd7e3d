using System.Text.Json.Serialization;

namespace QuavaRix.Update;

/// <summary>What the service remembers between runs. It exists so that a check can fail without
/// losing what the last one found, and so that "not now" survives a restart.</summary>
public sealed record UpdateState
{
    /// <summary>When the last check finished, whatever it found.</summary>
    [JsonPropertyName("last_check")] public DateTimeOffset? LastCheck { get; init; }

    /// <summary>When the last check SUCCEEDED.</summary>
    [JsonPropertyName("last_check_ok")] public DateTimeOffset? LastCheckOk { get; init; }

    /// <summary>When to check next.</summary>
    [JsonPropertyName("next_check")] public DateTimeOffset? NextCheck { get; init; }

    /// <summary>The last check's error, or empty if it succeeded.</summary>
    [JsonPropertyName("check_error")] public string? CheckError { get; init; }

    /// <summary>Which role this controller is running. Empty when undetermined.</summary>
    [JsonPropertyName("role")] public string? Role { get; init; }

    /// <summary>Why this controller cannot do its job, in its own words.</summary>
    [JsonPropertyName("problem")] public string? Problem { get; init; }

    /// <summary>What the last successful check found, if anything.</summary>
    [JsonPropertyName("pending")] public PendingRelease? Pending { get; init; }

    /// <summary>A request to install <see cref="Pending"/>.</summary>
    [JsonPropertyName("request")] public InstallRequest? Request { get; init; }

    /// <summary>Set while an installation is running.</summary>
    [JsonPropertyName("installing")] public InstallAttempt? Installing { get; init; }

    /// <summary>What the last installation did.</summary>
    [JsonPropertyName("last_install")] public LastInstall? LastInstall { get; init; }

    /// <summary>Versions the operator has said "not now" to.</summary>
    [JsonPropertyName("skipped")] public List<string> Skipped { get; init; } = new();

    /// <summary>
    /// Failed installation attempts per version. A version missing from the map has had none, which
    /// is why FailuresOf returns 0 for it.
    /// </summary>
    [JsonPropertyName("failures")] public Dictionary<string, int> Failures { get; init; } = new();
    /// <summary>
    /// No retry before this time. Null means a retry may happen whenever.
    /// </summary>
    [JsonPropertyName("retry_after")] public DateTimeOffset? RetryAfter { get; init; }

    /// <summary>Signatures the controller has already refused.</summary>
    [JsonPropertyName("refused_signatures")]
    public List<string> RefusedSignatures { get; init; } = new();

    /// <summary>What happened in recent updates.</summary>
    [JsonPropertyName("reports")] public List<UpdateReport> Reports { get; init; } = new();

    /// <summary>
    /// Ordinal, so versions match only when every character is the same, whatever the culture or
    /// case.
    /// </summary>
    public bool IsSkipped(string version) => Skipped.Contains(version, StringComparer.Ordinal);
    /// <summary>
    /// Zero for a version never recorded, so callers can compare the count without checking for the
    /// key first.
    /// </summary>
    public int FailuresOf(string version) => Failures.TryGetValue(version, out var n) ? n : 0;
}

/// <summary>Reads and writes <see cref="UpdateState"/>.</summary>
public sealed class UpdateStateStore(string path)
{
    /// <summary>
    /// The file the state lives in. AtomicFile puts its temporary files in the same directory.
    /// </summary>
    public string Path { get; } = path;

    /// <summary>The state on disk, or an empty one if there is none (first run) or it cannot be read.
    /// An unreadable file must not stop the service: it costs nothing to start over.</summary>
    public UpdateState Load()
    {
        // Only I/O, access and JSON errors are caught. Anything else still reaches the caller.
        try
        {
            // On a first run there is no file, and that means an empty state.
            if (!File.Exists(Path)) return new UpdateState();
            var text = File.ReadAllText(Path);
            // A file holding the JSON literal null deserializes to null, so it falls back to an
            // empty state too.
            return System.Text.Json.JsonSerializer.Deserialize<UpdateState>(
                       text, UpdateJson.Default.UpdateState)
                   ?? new UpdateState();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                                   or UnauthorizedAccessException)
        {
            // Everything recorded is dropped, including skipped versions and failure counts. The
            // next Save overwrites the unreadable file.
            return new UpdateState();
        }
    }

    /// <summary>
    /// The state is replaced as a whole, so readers see the earlier save or this one and never a
    /// mix of the two.
    /// </summary>
    public void Save(UpdateState state)
    {
        AtomicFile.WriteAllText(
            Path,
            System.Text.Json.JsonSerializer.Serialize(state, UpdateJson.Default.UpdateState));
    }
}
