using System.Text.Json.Serialization;

namespace QuavaRix.Update.Pipe;

/// <summary>What the update service is doing, as the settings panel shows it.</summary>
public sealed class UpdateStatus
{
    [JsonPropertyName("service_version")]   public string ServiceVersion { get; init; } = "";
    [JsonPropertyName("installed_version")] public string? InstalledVersion { get; init; }
    [JsonPropertyName("role")]              public string Role { get; init; } = PcRoles.Single;
    [JsonPropertyName("last_check")]        public DateTimeOffset? LastCheck { get; init; }
    [JsonPropertyName("last_check_ok")]     public DateTimeOffset? LastCheckOk { get; init; }
    [JsonPropertyName("problem")]           public string? Problem { get; init; }

    /// <summary>This build trusts no release key, so nothing is installed by itself.</summary>
    [JsonPropertyName("no_release_key")]    public bool NoReleaseKey { get; init; }

    /// <summary>The release waiting to be installed, or null.</summary>
    [JsonPropertyName("available")]         public AvailableUpdate? Available { get; init; }
    [JsonPropertyName("last_install")]      public LastInstall? LastInstall { get; init; }
}
