using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Globalization;

namespace QuavaRix.Licensing;

/// <summary>
/// A device linked to the business's licence.
/// </summary>
public sealed record LinkedPhone(long Id, string Name, string? LinkedAt, string? LastSeenAt);

/// <summary>
/// A cloud splash artwork entry.
/// </summary>
public sealed record SplashArtwork(
    long? Id,
    string? Url,
    string? Checksum,
    long? Bytes,
    int? Width,
    int? Height,
    string? Caption)
{
    /// <summary>Local cache filename, built from the checksum, or from the id when there is no checksum.</summary>
    public string? CacheFileName => (Checksum ?? Id?.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ".webp";
}

/// <summary>
/// Parsed cloud splash manifest: the startup pool (`splashes`) and the
/// login pool (`logins`).
/// </summary>
public sealed record SplashManifest(
    string? Version,
    IReadOnlyList<SplashArtwork> Splashes,
    IReadOnlyList<SplashArtwork> Logins);

/// <summary>
/// The desktop app's self-update manifest. A release counts as offered only
/// when both the version and the download URL are present.
/// </summary>
public sealed record LegacyUpdateManifest(
    string? Version,
    string? DownloadUrl,
    string? Sha256,
    string? Changelog,
    bool Mandatory)
{
    /// <summary>
    /// An empty string counts the same as a missing value, so a manifest with "version": "" reports
    /// no release. Sha256, Changelog and Mandatory play no part here, so a manifest can report a
    /// release while carrying no checksum, and a Mandatory flag has no effect on this check when
    /// either the version or the URL is absent.
    /// </summary>
    public bool HasRelease =>
        !string.IsNullOrEmpty(Version) && !string.IsNullOrEmpty(DownloadUrl);
}
