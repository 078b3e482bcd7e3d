using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Desktop.Startup;
using QuavaRix.Legacy;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.Services.Cloud;

/// <summary>
/// <see cref="ILicenceStore"/> backed by one file, encrypted with Windows DPAPI
/// (<c>ProtectedData</c>) at <see cref="DataProtectionScope.CurrentUser"/>: sealed to this Windows user
/// and not decryptable anywhere else. Everything the state carries — including
/// <see cref="LicenceState.SeenMaxDate"/>, the clock high-water mark the offline grace period
/// rests on — stays inside the envelope; no part of the file is readable plain.
///
/// Every barrier folds back to "no stored licence" rather than an error: an unreadable file,
/// a file sealed by another user, and a missing file are all the same first-run state to the caller.
/// The wrinkle: <see cref="Exists"/> is true for a sealed-but-unreadable file while
/// <see cref="LoadAsync"/> returns the empty state for it — callers must tolerate that.
/// </summary>
public sealed class DpapiLicenceStore : ILicenceStore
{
    /// <summary>The decrypted metadata's format version.</summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// DPAPI's optional "entropy" — not a secret (it ships with the app), but an extra
    /// purpose-binding so the blob only unseals for this store's own format and purpose. The
    /// trailing number is a manual generation counter, separate from <see cref="FormatVersion"/>:
    /// bumping it cuts off reads of blobs sealed under the previous generation.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Fenrelia.QuavaRix.V2/licence-store/1");

    /// <summary>
    /// One permit serialises Load and Save within this instance, so a read never sees the temp file
    /// half-moved; other instances on the same file are not covered.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="filePath">The encrypted metadata file. Its parent directory is created on the first
    /// Save; nothing here chooses a location.</param>
    public DpapiLicenceStore(string filePath)
    {
        // An empty path would leave GetDirectoryName in Write with nothing to create.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        FilePath = filePath;
    }

    /// <summary>The metadata file this store owns.</summary>
    public string FilePath { get; }

    /// <summary>
    /// Whether a metadata file is present. True says the file exists — it does not say
    /// the file opens, decrypts, or parses; all of those fold back to "no entry" in
    /// <see cref="LoadAsync"/>. Callers deciding first-run state must not key off this alone.
    /// </summary>
    public bool Exists => File.Exists(FilePath);

    /// <inheritdoc/>
    public async ValueTask<LicenceState> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return Read();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async ValueTask SaveAsync(LicenceState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Write(state);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// No exception from any barrier below — a missing file, an IO/permission failure, a CryptographicException,
    /// or a JsonException all fold to the same "no stored licence", logged as a warning
    /// so a support dig can see which of them fired.
    /// </summary>
    private LicenceState Read()
    {
        byte[] protectedBytes;
        try
        {
            // A missing file is normal first run and is not logged as a warning.
            if (!File.Exists(FilePath))
            {
                return LicenceState.Empty;
            }

            protectedBytes = File.ReadAllBytes(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"The licence store could not be read ({ex.GetType().Name}); continuing without a stored licence.");
            return LicenceState.Empty;
        }

        byte[] plain;
        try
        {
            // Unprotect with CurrentUser scope fails for another Windows user or PC, and also when
            // the entropy differs, so a changed Entropy value makes earlier files read as empty.
            plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException ex)
        {
            AppLog.Warn($"The licence store could not be decrypted (another Windows user, another PC, or damaged; 0x{ex.HResult:X8}); continuing without a stored licence.");
            return LicenceState.Empty;
        }

        try
        {
            return Decode(plain) ?? LicenceState.Empty;
        }
        finally
        {
            // The decrypted JSON holds the token and key; it is cleared on both the success and
            // the failure path.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Encrypt then <b>atomic</b> replace: write the whole sealed blob to a sibling with
    /// <see cref="File.WriteAllBytes(string,byte[])"/>, then <see cref="File.Move(string,string,bool)"/>
    /// it over the destination in one step. The directory is created on Save.
    /// </summary>
    private void Write(LicenceState state)
    {
        byte[] plain = Encode(state);
        try
        {
            // Encrypt before touching disk, so a Protect failure leaves the existing file
            // untouched.
            byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // A fixed ".tmp" sibling is enough because Saves through this instance are serialised
            // by the gate; a crash can leave it behind, and the next Save overwrites it.
            string tempPath = FilePath + ".tmp";
            File.WriteAllBytes(tempPath, protectedBytes);
            // The overwriting move replaces the whole file in one step, so a reader sees the old
            // blob or the new one, never a partial write.
            File.Move(tempPath, FilePath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// The plain JSON the envelope wraps — every <see cref="LicenceState"/> field — sealed by
    /// <see cref="Write"/>. <c>seen_max_date</c> is the clock high-water mark, written as a
    /// round-trip date.
    /// </summary>
    internal static byte[] Encode(LicenceState state)
    {
        JsonObject root = new()
        {
            ["v"] = FormatVersion,
            ["token"] = state.Token,
            ["customer_id"] = state.CustomerId,
            ["license_key"] = state.LicenceKey,
            ["shop_name"] = state.ShopName,
            ["machine_id"] = state.MachineId,
            ["expires_at"] = state.ExpiresAt,
            ["is_trial"] = state.IsTrial,
            ["seen_max_date"] = state.SeenMaxDate?.ToString("O", CultureInfo.InvariantCulture),
            ["offline_grace_days"] = state.OfflineGraceDays,
            ["product"] = state.Product,
            ["seat_limit"] = state.SeatLimit,
            ["kept_lock"] = state.KeptLock?.ToString(),
        };

        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    /// <summary>
    /// A root that is not an object, or content the JSON reader rejects, is collapsed to <c>null</c>
    /// for the caller's "unreadable, use empty state" fallback. Missing or wrong-typed fields
    /// normalise to <see cref="LicenceState"/>'s neutral defaults.
    /// </summary>
    internal static LicenceState? Decode(byte[] plain)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(plain);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            string? token = Str("token");
            return new LicenceState
            {
                Token = token,
                CustomerId = Int("customer_id"),
                LicenceKey = Str("license_key") ?? string.Empty,
                ShopName = Str("shop_name") ?? string.Empty,
                MachineId = Str("machine_id") ?? string.Empty,
                ExpiresAt = Str("expires_at") ?? string.Empty,
                IsTrial = root.TryGetProperty("is_trial", out JsonElement trial) && trial.ValueKind == JsonValueKind.True,
                SeenMaxDate = DateTimeOffset.TryParse(Str("seen_max_date"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset seen)
                    ? seen
                    : null,
                OfflineGraceDays = (int)Math.Clamp(Int("offline_grace_days"), 0L, 365L),
                Product = Str("product"),
                SeatLimit = root.TryGetProperty("seat_limit", out JsonElement seats) && seats.ValueKind == JsonValueKind.Number && seats.TryGetInt32(out int s)
                    ? s
                    : null,
                KeptLock = Enum.TryParse(Str("kept_lock"), ignoreCase: false, out LockReason lockReason) && Enum.IsDefined(lockReason)
                    ? lockReason
                    : null,
            };

            // These local functions reach root from the enclosing scope and are only called while
            // the document is still undisposed.
            string? Str(string name) =>
                root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

            long Int(string name) =>
                root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long n) ? n : 0L;
        }
        catch (JsonException)
        {
            AppLog.Warn("The licence store holds unreadable content; continuing without a stored licence.");
            return null;
        }
    }
}
