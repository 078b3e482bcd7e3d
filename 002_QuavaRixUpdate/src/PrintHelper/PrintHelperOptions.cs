namespace QuavaRix.Update.PrintHelper;

/// <summary>Sizes, origins and limits for the local print helper. All network input
/// is hostile: every number here is a ceiling, and going over one is a refusal rather
/// than an allocation.</summary>
public sealed record PrintHelperOptions
{
    /// <summary>The origins we were built to serve. Binding with ExclusiveAddressUse means
    /// only QuavaRix answers the loopback port; this list makes that true of the host too.</summary>
    public static readonly IReadOnlyList<string> CloudOrigins =
    [
        "https://pos-cloud.example", "https://www.pos-cloud.example", "https://staging.pos-cloud.example"
    ];

    public bool Enabled { get; init; } = true;
    public int Port { get; init; } = 47631;
    public IReadOnlyList<string> Origins { get; init; } = CloudOrigins;

    /// <summary>
    /// Ceiling on the declared body; a larger Content-Length is answered 413 before any body buffer
    /// exists, and the refusal drain reads at most twice this.
    /// </summary>
    public int MaxBodyBytes { get; init; } = 512 * 1024;
    public int MaxPrintBytes { get; init; } = 256 * 1024;
    /// <summary>
    /// Also the size of the header buffer, so it bounds the request line plus every field together,
    /// not each field alone.
    /// </summary>
    public int MaxHeaderBytes { get; init; } = 16 * 1024;
    public int MaxConnections { get; init; } = 4;
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public int RequestsPerMinute { get; init; } = 240;
    public int PrintsPerMinute { get; init; } = 30;
    public TimeSpan PairCodeLifetime { get; init; } = TimeSpan.FromMinutes(5);
    public int PairAttempts { get; init; } = 5;
    public int MaxPairedBrowsers { get; init; } = 20;

    public static readonly PrintHelperOptions Default = new();

    /// <summary>The service's stored config is the outside world: a half-edited JSON file
    /// arrives as nulls, zeros and port numbers no process may bind. Every such value falls
    /// back to the built default here, once, rather than being re-checked at each use site.</summary>
    public PrintHelperOptions With(UpdateServiceConfig? config)
    {
        if (config is null) return this;
        var result = this;
        if (config.PrintHelper is { } enabled) result = result with { Enabled = enabled };
        // Ports below 1024 or above 65535 keep the built default rather than failing the whole
        // config.
        if (config.PrintHelperPort is { } port && port >= 1024 && port <= 65535)
            result = result with { Port = port };
        // An authoritatively empty list would brick the shop until someone hand-edited JSON.
        if (config.PrintHelperOrigins is { Count: > 0 } stored)
        {
            // Entries that fail normalisation are dropped; if every stored entry fails, the built
            // list stays in force.
            var origins = stored
                .Select(NormaliseOrigin)
                .OfType<string>()
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (origins.Count > 0) result = result with { Origins = origins };
        }
        return result;
    }

    /// <summary>An origin is scheme://host[:port] and nothing else. Secured schemes are
    /// accepted anywhere; plain http only when the host is loopback. A path, query, fragment
    /// or userinfo is refused outright because the browser never sends any of them and
    /// because comparing one against the Origin header would silently match things that are
    /// not our origin.</summary>
    public static string? NormaliseOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var uri))
            return null;
        // Uri reports "/" for a bare host, so any real path, query, fragment or userinfo makes
        // this comparison fail.
        if (uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
            return null;
        var secured = uri.Scheme == Uri.UriSchemeHttps;
        var localPlain = uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        if (!secured && !localPlain) return null;
        // IdnHost gives the punycode form, which is what a browser puts in the Origin header for
        // an internationalised host.
        var host = uri.IdnHost.ToLowerInvariant();
        return uri.IsDefaultPort ? $"{uri.Scheme}://{host}" : $"{uri.Scheme}://{host}:{uri.Port}";
    }
}
