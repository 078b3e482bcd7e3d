using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavaRix.Data.Server;

/// <summary>
/// The small status file next to the shared log
/// (<c>%ProgramData%\QuavaRix\db\setup-status.json</c>) - wrappers poll it while setup runs.
/// It carries no secret: the user message never includes config paths or passwords, and the
/// technical detail stays in the log.
/// </summary>
public sealed record SetupStatus
{
    /// <summary>Setup has not finished - either just started, or killed without reporting failure.</summary>
    public const string Running = "running";

    /// <summary>Setup finished successfully.</summary>
    public const string Done = "done";

    /// <summary>
    /// Setup stopped with <see cref="Code"/>/<see cref="Message"/>. Wrappers stop polling and show
    /// <see cref="Message"/>, which is user-safe - the log holds the technical detail.
    /// </summary>
    public const string Failed = "failed";

    /// <summary><see cref="Running"/>, <see cref="Done"/> or <see cref="Failed"/>.</summary>
    [JsonPropertyName("state")] public string State { get; init; } = Running;

    /// <summary>The step setup last reached, e.g. "init_cluster" or "run_setupsql".</summary>
    [JsonPropertyName("step")] public string? Step { get; init; }

    /// <summary>User-safe failure text; null while running or after success.</summary>
    [JsonPropertyName("message")] public string? Message { get; init; }

    /// <summary>A short failure code; null while running or after success.</summary>
    [JsonPropertyName("code")] public string? Code { get; init; }

    /// <summary>When this status was written. A wrapper compares it to the launch time to tell this run's record from a previous one's.</summary>
    [JsonPropertyName("at")] public string? At { get; init; }

    /// <summary>The QuavaRix build that wrote this.</summary>
    [JsonPropertyName("version")] public string? Version { get; init; }

    /// <summary>The port the server answers on, once known.</summary>
    [JsonPropertyName("port")] public int? Port { get; init; }

    /// <summary>True once <see cref="State"/> is <see cref="Failed"/> — the wrapper's signal to stop polling.</summary>
    public bool IsFailed => State == Failed;

    /// <summary>The status for <paramref name="paths"/>, or null when absent or unreadable.</summary>
    public static SetupStatus? Read(LocalServerPaths paths)
    {
        // There is no null check on paths, so a null argument throws NullReferenceException rather
        // than ArgumentNullException.
        try
        {
            // TrimStart strips a byte-order mark an outside writer may prepend. Unlike the server
            // config, no options are passed, so the property names come only from the
            // JsonPropertyName attributes.
            return File.Exists(paths.StatusFile)
                ? JsonSerializer.Deserialize<SetupStatus>(
                    File.ReadAllText(paths.StatusFile).TrimStart('\uFEFF'))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, locked or malformed file all read as null, so a poller cannot tell "not
            // yet written" from "being written" and simply polls again.
            return null;
        }
    }

    /// <summary>Writes <see cref="LocalServerPaths.StatusFile"/>, creating the folder.</summary>
    public void Write(LocalServerPaths paths)
    {
        // Created here because setup may report its status before anything else has made the
        // folder.
        Directory.CreateDirectory(paths.DbFolder);
        // Written in place, not through a temporary file, so a poller can catch a partly written
        // file; Read then sees a JsonException and returns null, and the next poll retries.
        File.WriteAllText(paths.StatusFile, JsonSerializer.Serialize(this));
    }

    /// <summary>Diagnostic form for the setup log - a <c>ToString</c> carries no secrets.</summary>
    public override string ToString() =>
        State + (Step == null ? "" : " at " + Step)
        + (Message == null ? "" : ": " + Message)
        + (At == null ? "" : " (" + At + ")");

    /// <summary>The current time in round-trip format, for <see cref="At"/>.</summary>
    public static string Now() =>
        DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture);
}
