namespace QuavaRix.Update;

using System.Text.Json.Serialization;

/// <summary>What QuavaRix reports about itself.</summary>
public sealed record AppHello
{
    [JsonPropertyName("app_version")]
    public string AppVersion { get; init; } = "";

    /// <summary>One of <see cref="PcRoles"/>.</summary>
    [JsonPropertyName("role")]
    public string Role { get; init; } = PcRoles.Single;

    /// <summary>The first report for a run.</summary>
    [JsonPropertyName("started")]
    public bool Started { get; init; }

    /// <summary>Null until QuavaRix has been used once since it started.</summary>
    [JsonPropertyName("last_activity_utc")]
    public DateTimeOffset? LastActivityUtc { get; init; }

    /// <summary>A bill is entered, or a form has been changed and not saved.</summary>
    [JsonPropertyName("busy")]
    public bool Busy { get; init; }

    /// <summary>
    /// Never null unless the JSON sends null; a missing object gives all-empty values.
    /// </summary>
    [JsonPropertyName("credentials")]
    public UpdateCredentials Credentials { get; init; } = new();
}

/// <summary>
/// Who this PC says it is.
/// </summary>
public sealed record UpdateCredentials
{
    /// <summary>The key typed at activation. Empty on a PC that was never activated.</summary>
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; init; } = "";

    [JsonPropertyName("legacy_token")]
    public string LegacyToken { get; init; } = "";

    [JsonPropertyName("machine_id")]
    public string MachineId { get; init; } = "";

    [JsonPropertyName("install_id")]
    public string InstallId { get; init; } = "";

    /// <summary>
    /// All four values must be non-empty; a PC never activated has an empty key and so is never
    /// complete.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete => LicenseKey.Length > 0 && LegacyToken.Length > 0
                              && MachineId.Length > 0 && InstallId.Length > 0;
}

/// <summary>What the Updater asks of the server.</summary>
public sealed record CheckRequest
{
    /// <summary>
    /// These defaults are sent as they stand when a caller leaves the property unset.
    /// </summary>
    [JsonPropertyName("product")]
    public string Product { get; init; } = "quavarix";

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("install_id")]
    public string InstallId { get; init; } = "";

    [JsonPropertyName("machine_id")]
    public string MachineId { get; init; } = "";

    [JsonPropertyName("channel")]
    public string Channel { get; init; } = "stable";

    /// <summary>
    /// Defaults to the single role, like AppHello, when no role was reported.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; init; } = PcRoles.Single;

    [JsonPropertyName("license_key")]
    public string LicenseKey { get; init; } = "";

    [JsonPropertyName("legacy_token")]
    public string LegacyToken { get; init; } = "";
}

/// <summary>
/// What the server answers.
/// </summary>
public sealed record CheckAnswer
{
    /// <summary>Null when there is nothing to install for this PC.</summary>
    [JsonPropertyName("update")]
    public OfferedRelease? Update { get; init; }

    /// <summary>
    /// When to ask again, in seconds.
    /// </summary>
    [JsonPropertyName("next_check_seconds")]
    public int? NextCheckSeconds { get; init; }
}
