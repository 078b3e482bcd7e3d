using System.Reflection;

namespace QuavaRix.Core;

/// <summary>
/// Where the cloud lives, chosen when QuavaRix.Core is built: the MSBuild property
/// QuavaRixCloudUrl (<c>-p:QuavaRixCloudUrl=http://127.0.0.1:47700</c>) is compiled in; without it
/// the production address is used. No setting changes it at run time.
/// </summary>
public static class CloudAddress
{
    public const string Production = "https://pos-cloud.example";

    /// <summary>The site's root address, without a trailing slash.</summary>
    public static readonly string Base =
        (typeof(CloudAddress).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "QuavaRixCloudUrl")?.Value is { Length: > 0 } url ? url.Trim() : Production).TrimEnd('/');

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
