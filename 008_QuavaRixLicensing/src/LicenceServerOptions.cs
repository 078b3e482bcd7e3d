using System;
namespace QuavaRix.Licensing;

/// <summary>
/// Endpoint and timing configuration for the activation server.
/// </summary>
/// <remarks>
/// <para>
/// Everything host-specific is here rather than hard-coded so the same client can
/// target production, staging or a locally-run container during development.
/// </para>
/// <para>
/// The licence check runs on the sign-in path, so the timeouts used there are
/// kept short: a server that is genuinely slow is better treated as unreachable
/// than waited on.
/// </para>
/// </remarks>
public sealed record LicenceServerOptions
{
    /// <summary>The product slug registered on the server for this app.</summary>
    public const string DefaultProductSlug = "agripos";

    /// <summary>Base URL of the activation server, without a trailing slash.</summary>
    public string BaseUrl { get; init; } = DefaultBaseUrl;

    /// <summary>The product slug registered on the server.</summary>
    public string ProductSlug { get; init; } = DefaultProductSlug;

    /// <summary>Application version reported during activation.</summary>
    public string AppVersion { get; init; } = "2.0.0";

    /// <summary>TCP connection timeout for licence requests.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Overall timeout for a licence request (activate / reactivate).</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Overall timeout for the background connectivity probe. This is deliberately
    /// shorter than <see cref="RequestTimeout"/> because the probe runs on the
    /// sign-in path.
    /// </summary>
    public TimeSpan PingTimeout { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Overall timeout for reactivation. This call lands on the sign-in path like
    /// the ping, so it gets a shorter budget than the
    /// <see cref="RequestTimeout"/> used for activation.
    /// </summary>
    public TimeSpan ReactivateTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Overall timeout for a transfer request. This one is operator-driven, so it
    /// gets a longer budget than the sign-in path's calls.
    /// </summary>
    public TimeSpan TransferTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Timeout for the small update manifest document.</summary>
    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Overall timeout for downloading an installer. Generous because it is a
    /// single request that may carry tens of megabytes.
    /// </summary>
    public TimeSpan FileDownloadTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Upper bound on the offline grace window the client will honour, regardless
    /// of what the server's lease reports. Stops a misconfigured or tampered server
    /// from granting an unbounded grace.
    /// </summary>
    public int MaxOfflineGraceDays { get; init; } = 30;

    /// <summary>
    /// How far the system clock has to disagree with network time before a warning
    /// surfaces in the diagnostics screen.
    /// </summary>
    public TimeSpan ClockDriftWarning { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The default activation server, taken from the shared cloud address so the
    /// two cannot drift apart.
    /// </summary>
    public static readonly string DefaultBaseUrl = QuavaRix.Core.CloudAddress.ApiV1;

    /// <summary>
    /// Builds the absolute URI for an endpoint path relative to <see cref="BaseUrl"/>.
    /// </summary>
    internal Uri Endpoint(string path) => new(BaseUrl.TrimEnd('/') + path, UriKind.Absolute);
}
