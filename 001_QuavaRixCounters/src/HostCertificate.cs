using System;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace QuavaRix.Counters;

/// <summary>
/// The main counter's own identity on the network: a self-signed certificate,
/// made once and kept on this machine. A till recognises the counter by this
/// certificate's fingerprint.
/// </summary>
public static class HostCertificate
{
    // Scopes the protection to this product, so that some other program running
    // as the same user cannot copy the file's bytes and have Windows hand back
    // the same key material.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Fenrelia.QuavaRix.V2/counter-host-cert/1");

    /// <summary>A certificate held only for the life of the process. For tests.</summary>
    public static X509Certificate2 Create()
    {
        var pkcs12 = NewPkcs12();
        return Load(pkcs12);
    }

    // Loads the PKCS#12 bytes into a certificate that carries its own private key.
    private static X509Certificate2 Load(byte[] pkcs12)
    {
        return X509CertificateLoader.LoadPkcs12(
            pkcs12,
            password: null,
            keyStorageFlags: X509KeyStorageFlags.UserKeySet);
    }

    private static byte[] NewPkcs12()
    {
        // P-256 rather than RSA: generating it is quick.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(
            "CN=quavarix-main-counter, O=QuavaRix main counter",
            key,
            HashAlgorithmName.SHA256)
        {
            // No CA flag, and an explicit key usage, so that the certificate is
            // not trusted for anything beyond serving this counter.
            CertificateExtensions =
            {
                new X509BasicConstraintsExtension(certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true),
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true),
            },
        };
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], critical: false)); // serverAuth
        var san = new SubjectAlternativeNameBuilder();
        // The DNS name must equal LanProtocol.ServerName, the name tills present when they
        // connect.
        san.AddDnsName(LanProtocol.ServerName);
        request.CertificateExtensions.Add(san.Build(critical: false));

        var now = DateTimeOffset.UtcNow;
        // Backdating the start by a day keeps a till whose clock runs a little behind from
        // rejecting a fresh certificate as not yet valid; it then stays valid for ten years from
        // creation.
        using var cert = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        return cert.Export(X509ContentType.Pfx);
    }

    /// <summary>
    /// What a counter fingerprints the certificate as after loading it: the
    /// SHA-256 of its DER, as lower-case hex. Must match the till's own
    /// fingerprint function byte for byte.
    /// </summary>
    public static string Fingerprint(X509Certificate certificate) =>
        Convert.ToHexStringLower(SHA256.HashData(certificate.GetRawCertData()));

    // The file is protected with DPAPI for the current user, with this
    // product's entropy.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static X509Certificate2 LoadOrCreate(string path)
    {
        // A file that cannot be read or decrypted, for example one protected under another user,
        // is replaced with a new identity, which changes the fingerprint and breaks every existing
        // pairing.
        try
        {
            if (File.Exists(path))
            {
                var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                // The decrypted PKCS#12 holds the private key in the clear, so it is zeroed once
                // loaded, whether or not loading succeeds.
                try { return Load(decrypted); }
                finally { CryptographicOperations.ZeroMemory(decrypted); }
            }
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Fall through and make a new one.
        }

        var fresh = NewPkcs12();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a side file and moving it over the target means a crash mid-write never
            // leaves a half-written certificate at the real path.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(fresh, Entropy, DataProtectionScope.CurrentUser));
            File.Move(tmp, path, overwrite: true);
            return Load(fresh);
        }
        finally
        {
            // The unencrypted bytes are wiped even when the directory or file write throws.
            CryptographicOperations.ZeroMemory(fresh);
        }
    }
}
