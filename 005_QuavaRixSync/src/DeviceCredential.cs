using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using QuavaRix.Core;

namespace QuavaRix.Sync;

/// <summary>
/// What the cloud handed back for this till — enough to stop asking the desk on every
/// push. <b>The token is a credential: it is never logged and never shown.</b>
/// </summary>
public sealed record DeviceCredential(string Token, string DeviceId, string TenantId, DateTimeOffset? ExpiresAt, string? TenantName = null)
{
    /// <summary>
    /// Overridden so the token never appears when the record is formatted or logged; the generated
    /// record ToString would include it.
    /// </summary>
    public override string ToString() =>
        $"DeviceCredential {{ DeviceId = {DeviceId}, TenantId = {TenantId}, ExpiresAt = {ExpiresAt:O} }}";
}

/// <summary>
/// Where the till keeps its device token between runs. Injected so the protocol is
/// testable without a protected channel — as <see cref="InMemoryDeviceCredentialStore"/> —
/// and so the cloud client stays usable where no OS vault exists.
/// </summary>
public interface IDeviceCredentialStore
{
    /// <summary>The stored credential, or <c>null</c> if there is none or it cannot be read.</summary>
    DeviceCredential? Load();
    void Save(DeviceCredential credential);
    void Clear();
}

public sealed class InMemoryDeviceCredentialStore : IDeviceCredentialStore
{
    private DeviceCredential? _credential;
    public InMemoryDeviceCredentialStore(DeviceCredential? initial = null) => _credential = initial;
    public int Saves { get; private set; }
    public int Clears { get; private set; }
    /// <summary>
    /// Volatile access lets a reader on another thread see the latest save or clear without a lock;
    /// the counters are not synchronised.
    /// </summary>
    public DeviceCredential? Load() => Volatile.Read(ref _credential);
    public void Save(DeviceCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        Volatile.Write(ref _credential, credential);
        Saves++;
    }

    public void Clear()
    {
        Volatile.Write(ref _credential, null);
        Clears++;
    }
}

/// <summary>
/// Protects the device token with <c>ProtectedData</c>: DPAPI under the current Windows
/// user, with <b>no password for an operator to set or forget</b> — unseal it anywhere but
/// this account on this machine and the call fails. The file is only ever written through
/// it.
/// </summary>
/// <remarks>
/// <para>The stored payload is a small versioned JSON document. The fixed entropy string is
/// protocol, not a secret; a different Windows user or another PC still cannot unwrap it.
/// On another operating system this type is unavailable, and only this store needs
/// replacing.</para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiDeviceCredentialStore : IDeviceCredentialStore
{
    /// <summary>
    /// Per-user, per-application entropy — the same Windows account on the same PC
    /// unwraps it, nothing else can. Changing it would strand every stored token.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Fenrelia.QuavaRix.V2/device-credential/1");

    private const int FormatVersion = 1;

    private readonly Lock _gate = new();

    public DpapiDeviceCredentialStore(string? filePath = null) => FilePath = filePath ?? DefaultPath;

    /// <summary>One file per Windows user and machine — a second installation in the same account shares it.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenreLia Technologies", "QuavaRix", "sync", "device-credential.dat");

    public string FilePath { get; }

    public DeviceCredential? Load()
    {
        // One gate serialises load, save and clear within this instance so a load never reads the
        // file while a save is moving it in.
        using var _ = _gate.EnterScope();
        byte[] plain;
        try
        {
            if (!File.Exists(FilePath)) return null;
            plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
        }
        // Unreadable — someone else's account, or a moved file — counts as absent.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
        try
        {
            return Decode(plain);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public void Save(DeviceCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        using var _ = _gate.EnterScope();
        var plain = Encode(credential);
        try
        {
            var wrapped = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside and then moved over, so nothing ever sees it half-written.
            var temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, wrapped);
            // Overwriting move replaces the old file in one step; a crash before it leaves only
            // the .tmp beside the previous credential.
            File.Move(temp, FilePath, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public void Clear()
    {
        using var _ = _gate.EnterScope();
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static byte[] Encode(DeviceCredential credential) =>
        Encoding.UTF8.GetBytes(new JsonObject
        {
            ["v"] = FormatVersion,
            ["token"] = credential.Token,
            ["device_id"] = credential.DeviceId,
            ["tenant_id"] = credential.TenantId,
            ["tenant_name"] = credential.TenantName,
            ["expires_at"] = credential.ExpiresAt?.ToString("O", CultureInfo.InvariantCulture),
        }.ToJsonString());

    internal static DeviceCredential? Decode(byte[] plain)
    {
        try
        {
            var node = JsonNode.Parse(plain)?.AsObject();
            // Any other version, or a document that is not an object, reads as no credential
            // rather than a guess at its shape.
            if (node is null || (int?)node["v"] != FormatVersion) return null;
            var token = (string?)node["token"];
            var deviceId = (string?)node["device_id"];
            var tenantId = (string?)node["tenant_id"];
            // Token, device id and tenant id are all required; an empty one makes the whole
            // credential absent.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(tenantId)) return null;
            // An unparseable or missing expiry becomes null rather than failing the load.
            var expires = DateTimeOffset.TryParse((string?)node["expires_at"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var e) ? e : (DateTimeOffset?)null;
            return new DeviceCredential(token, deviceId, tenantId, expires, (string?)node["tenant_name"]);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException) { return null; }
    }
}
