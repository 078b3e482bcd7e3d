namespace QuavaRix.Update.Signing;


/// <summary>
///     The public keys trusted to have signed an update, compiled into the code that verifies it.
/// </summary>
public static class ProductionReleaseKeys
{
    /// <summary>The trusted public keys, in base 64.</summary>
    public static readonly IReadOnlyList<string> PublicKeysBase64 =
    [
        "ENVpMEVAgssGnUsiuVMggB/5f+ZfNq3SiQghyjz3Tic=",
        "+CkzkZPk5tuTdc9stOqU56t+MUO6lVNDhLWnA4jgX/g=",
    ];
}

/// <summary>A public key the device trusts to have signed a release.</summary>
public sealed record TrustedKey
{
    /// <summary>A key from its bytes.</summary>
    /// <param name="publicKey">The 32-byte Ed25519 public key.</param>
    public TrustedKey(byte[] publicKey)
    {
        // The length is checked here; whether the bytes decode to a point is only tested later, in
        // Ed25519.Verify.
        if (publicKey.Length != Ed25519.PublicKeySize)
            throw new ArgumentException("An Ed25519 public key is 32 bytes.", nameof(publicKey));
        // The array is kept without a copy, so changing it afterwards leaves KeyId stale.
        PublicKey = publicKey;
        // The identifier keeps 64 of SHA-256's bits as 16 lowercase hex digits. Find compares it
        // ordinally, so an uppercase identifier never matches.
        KeyId = IdOf(publicKey);
    }

    /// <summary>The 32-byte Ed25519 public key.</summary>
    public byte[] PublicKey { get; }

    /// <summary>The key's identifier, which is the first sixteen hex digits of the SHA-256 of the key.</summary>
    public string KeyId { get; }

    /// <summary>A key from its base-64 text.</summary>
    public static TrustedKey FromBase64(string publicKey) => new(Convert.FromBase64String(publicKey));

    /// <summary>The identifier of a 32-byte public key.</summary>
    public static string IdOf(byte[] publicKey) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(publicKey))[..16];
}

/// <summary>The public keys the device trusts.</summary>
public sealed class ReleaseKeys(IEnumerable<TrustedKey> keys)
{
    /// <summary>The keys compiled into the application.</summary>
    public static ReleaseKeys Production { get; } =
        new(ProductionReleaseKeys.PublicKeysBase64.Select(TrustedKey.FromBase64));

    /// <summary>The keys.</summary>
    public IReadOnlyList<TrustedKey> Keys { get; } = keys.ToList();

    /// <summary>Whether there are none.</summary>
    public bool IsEmpty => Keys.Count == 0;

    /// <summary>The key with the identifier, or nothing.</summary>
    public TrustedKey? Find(string keyId) => Keys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));
}
