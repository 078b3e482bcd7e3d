namespace QuavaRix.Core;

/// <summary>
/// Where the cloud lives. The base address is read once from the QUAVARIX_CLOUD_URL environment
/// variable, so a run or a test can point every client at this machine; without it the
/// production address is used.
/// </summary>
public static class CloudAddress
{
    public const string Setting = "QUAVARIX_CLOUD_URL";

    public const string Production = "https://pos-cloud.example";

    /// <summary>The site's root address, without a trailing slash.</summary>
    public static readonly string Base =
        (Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } url ? url.Trim() : Production).TrimEnd('/');

    /// <summary>The licence/activation API.</summary>
    public static string ApiV1 => Base + "/api/v1";

    /// <summary>The sync API.</summary>
    public static string ApiV2 => Base + "/api/v2";

    /// <summary>The host (and port, when not the default) the cloud is reached at.</summary>
    public static string Host => new Uri(Base).Authority;

    /// <summary>True when this build talks to any cloud other than production.</summary>
    public static bool IsTestBuild => !string.Equals(Base, Production, StringComparison.OrdinalIgnoreCase);

    /// <summary>A page of the cloud web site, e.g. <c>Page("/portal")</c>.</summary>
    public static string Page(string path) => Base + path;
}
