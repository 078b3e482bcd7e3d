using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace QuavaRix.Licensing;

/// <summary>
/// HTTP plumbing for the licence host: pinned-root TLS and connection timeouts.
/// </summary>
public static class LicenceHttp
{
    /// <summary>
    /// A handler validating the licence host's TLS chain against the bundled
    /// <see cref="TrustedRoots"/> set.
    /// </summary>
    /// <param name="options">Supplies the connect timeout.</param>
    /// <param name="extraRoots">Roots that replace the bundled set. Null in production.</param>
    public static SocketsHttpHandler CreateHandler(
        LicenceServerOptions options,
        X509Certificate2Collection? extraRoots = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The extra roots replace the bundled set completely rather than being added to it, so
        // only one set is ever trusted.
        var roots = extraRoots ?? TrustedRoots.Bundled;
        return new SocketsHttpHandler
        {
            ConnectTimeout = options.ConnectTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback =
                    (_, certificate, chain, errors) =>
                        TrustedRoots.Validate(certificate, chain, errors, roots),
            },
        };
    }

    /// <summary>A fully wired <see cref="HttpClient"/> owning its pinned-TLS handler, with
    /// no client-wide deadline. Dispose it with the caller.</summary>
    /// <param name="options">Supplies the handler's connect timeout.</param>
    /// <param name="extraRoots">Roots that replace the bundled set, as for
    /// <see cref="CreateHandler"/>. Null in production.</param>
    public static HttpClient CreateClient(
        LicenceServerOptions options,
        X509Certificate2Collection? extraRoots = null) =>
        new(CreateHandler(options, extraRoots))
        {
            // No client-wide deadline.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
}
