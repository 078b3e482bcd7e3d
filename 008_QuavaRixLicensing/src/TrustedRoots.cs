using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace QuavaRix.Licensing;

/// <summary>
/// The certificate authorities the licence channel trusts.
/// </summary>
public static class TrustedRoots
{
    /// <summary>The embedded-resource name of the published root bundle.</summary>
    internal const string ResourceName = "QuavaRix.Licensing.roots.pem";

    /// <summary>
    /// The TLS Server Authentication EKU.
    /// </summary>
    private const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";

    /// <summary>
    /// The roots ship in the assembly; parsed once on first access.
    /// </summary>
    private static readonly Lazy<X509Certificate2Collection> BundledRoots = new(LoadBundled);

    /// <summary>
    /// The published roots, loaded from the assembly.
    /// </summary>
    public static X509Certificate2Collection Bundled => BundledRoots.Value;

    /// <summary>
    /// Whether the operating system accepted the chain, or the chain validates
    /// against <paramref name="extraRoots"/> when it failed only on chain errors.
    /// </summary>
    /// <param name="certificate">The presented server certificate.</param>
    /// <param name="chain">The chain the platform built, possibly null.</param>
    /// <param name="errors">The outcome the platform reached.</param>
    /// <param name="extraRoots">
    /// The roots to judge the chain against. A custom store replaces, rather than
    /// supplements, the machine's stores.
    /// </param>
    public static bool Validate(
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors errors,
        X509Certificate2Collection extraRoots)
    {
        // Anything the platform already accepted stands; the bundled roots only ever rescue a
        // chain, never reject one.
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        // An unpresented certificate cannot be re-judged, and any error beyond the
        // chain is for the platform to settle.
        if (certificate is null
            || errors != SslPolicyErrors.RemoteCertificateChainErrors
            || extraRoots.Count == 0)
        {
            // An empty bundle (missing or unparsable resource) means no chain error can be
            // rescued.
            return false;
        }

        // A plain X509Certificate is rebuilt from its raw DER so the chain API, which needs
        // X509Certificate2, can use it.
        var presented = certificate as X509Certificate2
            ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());

        using var rebuilt = new X509Chain();
        var policy = rebuilt.ChainPolicy;
        // Only the supplied roots anchor trust here; the machine's root stores play no part in
        // this rebuild.
        policy.TrustMode = X509ChainTrustMode.CustomRootTrust;

        policy.CustomTrustStore.AddRange(extraRoots);
        // No revocation lookup is made, so the rebuild never blocks on network access to
        // revocation endpoints.
        policy.RevocationMode = X509RevocationMode.NoCheck;
        // The leaf must carry the TLS server-authentication usage, so a certificate issued for
        // another purpose under these roots is refused.
        policy.ApplicationPolicy.Add(new Oid(ServerAuthOid));

        if (chain is not null)
        {
            // Intermediates the server sent are offered as path-building candidates only;
            // ExtraStore certificates never become trust anchors.
            policy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
            foreach (var element in chain.ChainElements)
            {
                policy.ExtraStore.Add(element.Certificate);
            }
        }

        // A build failure, whether a false result or a thrown exception, is treated as rejection.
        try { return rebuilt.Build(presented); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Parses the embedded bundle; a missing or malformed bundle yields an empty
    /// collection.
    /// </summary>
    private static X509Certificate2Collection LoadBundled()
    {
        var roots = new X509Certificate2Collection();
        try
        {
            using var stream = typeof(TrustedRoots).Assembly.GetManifestResourceStream(ResourceName);
            // A missing resource is not an error here; it yields the empty collection.
            if (stream is null)
            {
                return roots;
            }

            using var reader = new StreamReader(stream);

            // ImportFromPem throws CryptographicException on a malformed bundle.
            roots.ImportFromPem(reader.ReadToEnd().AsSpan());
        }
        catch (CryptographicException)
        {
            // A malformed bundle leaves the collection empty.
        }

        return roots;
    }
}
