using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuavaRix.Legacy;

/// <summary>
/// The 1.x program's secure storage (flutter_secure_storage on Windows): one file,
/// <c>flutter_secure_storage.dat</c>, in its data folder, holding a JSON map sealed with DPAPI for
/// the signed-in Windows user. Only the licence token is read from it.
/// </summary>
public sealed class LegacySecureStorage
{
    public const string FileName = "flutter_secure_storage.dat";

    /// <summary>The key the activation token is stored under.</summary>
    public const string TokenKey = "srv_token";

    private readonly string _file;

    private LegacySecureStorage(string file) => _file = file;

    public static LegacySecureStorage At(LegacyPaths paths) => new(Path.Combine(paths.DataFolder, FileName));

    /// <summary>Reads the stored token; false with the reason when there is none or it cannot be opened.</summary>
    public bool TryReadToken(out string? token, out string? reason)
    {
        token = null;
        if (!File.Exists(_file))
        {
            reason = "no secure storage file";
            return false;
        }

        if (!OperatingSystem.IsWindows())
        {
            reason = "the secure storage can only be opened on Windows";
            return false;
        }

        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_file), null, DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(plain));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(TokenKey, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(value.GetString()))
            {
                token = value.GetString();
                reason = null;
                return true;
            }

            reason = "no token stored";
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            reason = ex.Message;
            return false;
        }
    }
}
