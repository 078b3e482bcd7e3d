using QuavaRix.Data.Remote;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavaRix.Counters.Till;

/// <summary>Everything a till learns from a counter it has not yet joined: who it is, and whether it is taking pairings.</summary>
public sealed record MainCounterHello(
    string Address, int Port, string ShopName, string AppVersion, int CompatLevel,
    string Fingerprint, bool PairingOpen);

/// <summary>What a counter keeps after the owner's code is accepted.</summary>
public sealed record PairingResult(
    string Token, string Fingerprint, string CounterId, string Tag, string Name, string ShopName);

/// <summary>
/// The two conversations that happen before there is anything to ask. A till that knows nothing yet can still be told
/// that a counter is taking pairings, and then asks once more to join it.
/// </summary>
public static class TillPairing
{
    /// <summary>The one public question. Null if the counter is not answering at all; `PairingOpen` false if it is but not taking pairings.</summary>
    public static async Task<MainCounterHello?> HelloAsync(string host, int port = 8422, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Any of these exceptions means the counter gave no usable answer, so each one becomes a
        // null result instead of reaching the caller.
        try
        {
            // No fingerprint is passed here, because a till that has not joined yet has nothing to
            // compare the certificate with.
            await using var channel = await TillChannel.OpenAsync(host, port, pinnedFingerprint: null, connectTimeout: timeout ?? LanProtocol.ConnectTimeout, ct: ct).ConfigureAwait(false);
            var shape = await channel.RequestAsync("hello", new JsonObject(), timeout ?? LanProtocol.ConnectTimeout, ct).ConfigureAwait(false);
            // Missing or wrongly typed fields fall back: the shop name becomes "QuavaRix", the
            // version empty, compat 0, and pairing counts as open only on a literal true.
            return new MainCounterHello(host, port,
                Text(shape, "shop") ?? "QuavaRix", Text(shape, "app_version") ?? string.Empty,
                shape.TryGetProperty("compat", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0,
                channel.Fingerprint,
                shape.TryGetProperty("pairing", out var p) && p.ValueKind == JsonValueKind.True);
        }
        catch (Exception ex) when (ex is MainCounterUnavailableException or MainCounterRefusedException
                                    or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    /// <summary>Offer the code. Raises `MainCounterRefusedException` when the counter's answer does not hold a matching pairing.</summary>
    public static async Task<PairingResult> PairAsync(
        string host, int port, string pairingCode, string machineId, string tillName, string appVersion, int schemaVersion,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        await using var channel = await TillChannel.OpenAsync(host, port, pinnedFingerprint: null, connectTimeout: timeout ?? LanProtocol.ConnectTimeout, ct: ct).ConfigureAwait(false);
        // A fresh 16-byte nonce, written as 32 lowercase hex characters, means a proof cannot be
        // sent again to pass a later pairing.
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var shape = await channel.RequestAsync("pair", new JsonObject
        {
            ["protocol"] = 1,
            ["app_version"] = appVersion,
            ["compat"] = schemaVersion,
            ["machine_id"] = machineId,
            ["name"] = tillName,
            ["nonce"] = nonce,
            ["proof"] = PairingWindow.Proof(pairingCode, channel.Fingerprint, nonce),
        }, timeout ?? LanProtocol.RequestTimeout, ct).ConfigureAwait(false);

        // The proof already tied the code to this certificate; this says the person holding it read the fingerprint on the same screen.
        if (!string.Equals(Text(shape, "fp"), channel.Fingerprint, StringComparison.OrdinalIgnoreCase))
            throw new MainCounterRefusedException("certificate_changed", "The main counter's answer did not match the connection it came on. Nothing was paired: try again, and call Fenrelia support if it keeps happening.");

        // A reply without a token counts as a refused pairing. The counter id, tag and name may
        // still come back null.
        return new PairingResult(
            Text(shape, "token") ?? throw new MainCounterRefusedException("bad_pairing_code", "The main counter did not send back a pairing. Try again."),
            channel.Fingerprint, Text(shape, "counter_id"), Text(shape, "tag"), Text(shape, "name"),
            Text(shape, "shop") ?? string.Empty);
    }

    /// <summary>
    /// Returns null instead of throwing when the reply is not an object, or when the field is
    /// missing or not a string.
    /// </summary>
    private static string? Text(JsonElement shape, string name)
        => shape.ValueKind == JsonValueKind.Object && shape.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
