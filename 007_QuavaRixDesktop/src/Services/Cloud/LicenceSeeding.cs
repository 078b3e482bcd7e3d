using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Desktop.Startup;
using QuavaRix.Licensing;
using QuavaRix.Legacy;
using QuavaRix.Migration.Bridge;

namespace QuavaRix.Desktop.Services.Cloud;

/// <summary>
/// One-time copy of an old release's stored licence into this release's licence store, mapping its shape into the
/// licence's own one.
/// <see cref="SeedIfNeededAsync"/> is the only orchestration in this type; the mapping in
/// <see cref="FromLegacy(LegacyLicenceImport, LegacyProduct)"/> is pure (no IO, no store).
/// </summary>
public static class LicenceSeeding
{
    /// <summary>
    /// Copies the stored legacy licence into this release's store exactly once: only when this
    /// release's store is <b>empty</b>.
    /// </summary>
    /// <param name="readLegacy">Reads the legacy release's preferences + stored token into a
    /// <see cref="LegacyLicenceImport"/>, or <c>null</c> when there is no usable licence; invoked only
    /// after the emptiness check so an installed PC pays nothing to look.</param>
    /// <param name="import">A pre-read import to use instead of reading; a non-null value
    /// bypasses <paramref name="readLegacy"/>.</param>
    /// <returns><c>true</c> when a licence was copied; <c>false</c> when the store was already in use
    /// or there was nothing legacy to migrate.</returns>
    public static async Task<bool> SeedIfNeededAsync(
        DpapiLicenceStore store, LegacyLicenceImport? import, Func<LegacyLicenceImport?> readLegacy,
        CancellationToken ct = default, LegacyProduct product = LegacyProduct.SingleBranch)
    {
        // Exists checks the file only, so even an undecryptable file blocks seeding; the import
        // never replaces anything already on disk.
        if (store.Exists)
        {
            // anything at all (an activation in progress) owns the store: never overwrite it with an old
            // licence.
            return false;
        }

        import ??= readLegacy();
        // Needs either a licence key or a token; preferences with neither are treated as no
        // licence.
        if (import is null || (!import.Facts.HasLicenseKey && string.IsNullOrEmpty(import.Token)))
        {
            return false;
        }

        foreach (string warning in import.Warnings)
        {
            AppLog.Warn($"Licence import: {warning}");
        }

        // Warnings such as a machine-ID mismatch are only logged; the licence is still imported.
        await store.SaveAsync(FromLegacy(import, product), ct).ConfigureAwait(false);
        AppLog.Info($"Licence imported from the old QuavaRix: {import}");
        return true;
    }

    /// <summary>
    /// Single-branch (the legacy default) — see the product-aware overload for a legacy
    /// Multi-Branch installation.
    /// </summary>
    public static LicenceState FromLegacy(LegacyLicenceImport import) =>
        FromLegacy(import, LegacyProduct.SingleBranch);

    /// <summary>
    /// Maps one legacy licence into this release's state, fields carried across where they exist:
    /// the key is trimmed and upper-cased, the shop name trimmed, and a row with no <c>machine_id</c>
    /// keeps this PC's own. A Multi-Branch product stamps its product name and carries the seat limit,
    /// floored at 1.
    /// </summary>
    public static LicenceState FromLegacy(LegacyLicenceImport import, LegacyProduct product)
    {
        LegacyLicenceFacts f = import.Facts;
        bool multi = product == LegacyProduct.MultiBranch;

        return new LicenceState
        {
            Token = string.IsNullOrEmpty(import.Token) ? null : import.Token,
            CustomerId = f.CustomerId ?? 0L,
            LicenceKey = (f.LicenseKey ?? string.Empty).Trim().ToUpperInvariant(),
            ShopName = (f.ShopName ?? string.Empty).Trim(),
            MachineId = f.MachineId ?? import.ComputedMachineId,
            ExpiresAt = f.ExpiresAt ?? string.Empty,
            IsTrial = f.IsTrial ?? false,
            SeenMaxDate = LicenceDates.TryParseInstant(f.SeenMaxDate),
            OfflineGraceDays = 0, // grace travels inside the signed token, not as a stored image.
            Product = multi ? "quavarix-multi" : null,
            SeatLimit = multi ? (int)Math.Clamp(f.SeatLimit ?? 1L, 1L, int.MaxValue) : null,
        };
    }

    /// <summary>
    /// Reads the old release's stored licence: its preferences and, when they hold a licence key,
    /// the stored token. <c>null</c> when the legacy preferences are unreadable or not loaded.
    /// A token that cannot be read, or a machine ID that differs from this PC's, is recorded as a
    /// warning in the import.
    /// </summary>
    public static LegacyLicenceImport? ReadLegacy(LegacyPaths paths, IMachineIdentity machine)
    {
        try
        {
            var warnings = new List<string>();
            LegacyPreferences preferences = LegacyPreferences.Load(paths.PreferencesFile);
            if (!preferences.IsLoaded)
            {
                return null;
            }

            LegacyLicenceFacts facts = preferences.LicenceFacts;
            string? token = null;
            // The token is read only when a key exists; an unreadable token leaves token null and
            // adds a warning with its reason.
            if (facts.HasLicenseKey && !LegacySecureStorage.At(paths).TryReadToken(out token, out string? reason))
            {
                warnings.Add($"The licence token could not be read ({reason}).");
            }

            string computed = machine.GetMachineId();
            // A legacy licence without a machine ID is treated as compatible.
            bool compatible = facts.MachineId is null || string.Equals(facts.MachineId, computed, StringComparison.Ordinal);
            if (!compatible)
            {
                warnings.Add("This computer's ID differs from the one the licence was activated on. Support may need to move the licence.");
            }

            return new LegacyLicenceImport(facts, token, computed, compatible, warnings);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AppLog.Warn($"The old QuavaRix licence could not be read ({ex.GetType().Name}).");
            return null;
        }
    }
}
