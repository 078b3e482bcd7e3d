namespace QuavaRix.Update;

/// <summary>Línea de la respuesta del endpoint: una versión disponible para <c>(product, arch, channel)</c>.</summary>
public sealed record ReleaseEntry(string Version, string DownloadUrl, string Sha256, bool Mandatory);

/// <summary>
/// Records when a release version was applied, with its UTC-offset timestamp.
/// </summary>
public sealed record LastInstall(string Version, DateTimeOffset AppliedAt);
