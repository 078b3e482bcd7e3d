using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuavaRix.Data.Server;

/// <summary>
/// The local server's secrets, protected to this PC with DPAPI and stored in their own files,
/// never inside server.cfg.
/// </summary>
public static class ServerSecrets
{
    /// <summary>The entropy QuavaRix mixes into DPAPI.</summary>
    public const string Entropy = "QuavaRix.LocalServer.v1";

    /// <summary>
    /// The same entropy must be used to read a file as to write it, or Unprotect fails.
    /// </summary>
    private static byte[] EntropyBytes => Encoding.UTF8.GetBytes(Entropy);

    /// <summary>A URL-safe random secret (no '/', '+' or '=' — safe in a connection string).</summary>
    public static string NewSecret()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        // 32 random bytes give 43 Base64 characters once the padding is trimmed.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] Protect(string secret)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The PC's database secrets need Windows (DPAPI).");
        }
        // LocalMachine scope lets any account on this PC read the secret, but not another PC.
        return ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), EntropyBytes, DataProtectionScope.LocalMachine);
    }

    public static void Write(string file, string secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // The whole file is overwritten with the protected bytes.
        File.WriteAllBytes(file, Protect(secret));
    }

    /// <summary>Null when the file is absent, empty, or cannot be read on this PC.</summary>
    public static string? Read(string file)
    {
        try
        {
            if (!File.Exists(file) || !OperatingSystem.IsWindows()) { return null; }
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(file), EntropyBytes,
                DataProtectionScope.LocalMachine);
            var text = Encoding.UTF8.GetString(bytes);
            // An empty secret is treated as no secret.
            return text.Length == 0 ? null : text;
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
