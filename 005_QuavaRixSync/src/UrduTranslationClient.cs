/*
 * Calls the paid Urdu translation service on behalf of an activated PC. Each public method builds
 * its own request fields and hands them to PostAsync, which adds the licence key, machine id and
 * legacy token, then posts through SyncApiClient. A successful body is read inside Parse, where
 * the Text, Int and Dec helpers turn missing or wrongly typed fields into null, 0 or 0m. A failure
 * goes through Fail instead, which marks whether a retry could help.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using QuavaRix.Data;

namespace QuavaRix.Sync;

public interface IUrduTranslationApi
{
    Task<UrduResult<UrduPaymentInfo>> PaymentInfoAsync(CancellationToken ct = default);

    Task<UrduResult<UrduKeyInfo>> CheckKeyAsync(string key, CancellationToken ct = default);

    Task<UrduResult<UrduRun>> StartRunAsync(string key, CancellationToken ct = default);

    Task<UrduResult<UrduBatch>> TranslateAsync(string run, IReadOnlyList<UrduItem> items, CancellationToken ct = default);
}

public sealed class UrduTranslationClient : IUrduTranslationApi
{
    private readonly AgroDatabase _db;
    private readonly SyncApiClient _api;
    private readonly ILegacyActivationSource _activation;

    public UrduTranslationClient(AgroDatabase db, SyncApiClient api, ILegacyActivationSource activation)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
    }

    public async Task<UrduResult<UrduPaymentInfo>> PaymentInfoAsync(CancellationToken ct = default)
    {
        // The request carries no fields of its own, only the credentials PostAsync adds. A missing
        // currency falls back to "PKR", and other missing strings fall back to empty.
        var (body, error) = await PostAsync("translation/payment-info", new Dictionary<string, object?>(), ct).ConfigureAwait(false);
        return body is { } b
            ? Parse(() => new UrduPaymentInfo(Dec(b, "price"), Text(b, "currency") ?? "PKR", Int(b, "uses"),
                Text(b, "account_title") ?? string.Empty, Text(b, "account_number") ?? string.Empty,
                Text(b, "bank_name") ?? string.Empty, Text(b, "whatsapp") ?? string.Empty))
            : Fail<UrduPaymentInfo>(error);
    }

    public async Task<UrduResult<UrduKeyInfo>> CheckKeyAsync(string key, CancellationToken ct = default)
    {
        // The key is normalised before it is sent, so " ab 12 " goes out as "AB12".
        var (body, error) = await PostAsync("translation/key", new() { ["key"] = Normalise(key) }, ct).ConfigureAwait(false);
        return body is { } b
            ? Parse(() => new UrduKeyInfo(Int(b, "uses_total"), Int(b, "uses_left"), Text(b, "hint")))
            : Fail<UrduKeyInfo>(error);
    }

    public async Task<UrduResult<UrduRun>> StartRunAsync(string key, CancellationToken ct = default)
    {
        // If the run id is missing, the FormatException is turned by Parse into an
        // unexpected-answer result. A batch size of 0, or a missing one, becomes 1.
        var (body, error) = await PostAsync("translation/runs", new() { ["key"] = Normalise(key) }, ct).ConfigureAwait(false);
        return body is { } b
            ? Parse(() => new UrduRun(
                Text(b, "run") ?? throw new FormatException("run"),
                Int(b, "uses_left"), Int(b, "max_strings"),
                Math.Max(1, Int(b, "batch_size")), SyncState.ParseTime(Text(b, "expires_at"))))
            : Fail<UrduRun>(error);
    }

    public async Task<UrduResult<UrduBatch>> TranslateAsync(string run, IReadOnlyList<UrduItem> items, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        // The run id is escaped into the path, and each item is sent as a plain kind and text
        // pair.
        var (body, error) = await PostAsync("translation/runs/" + Uri.EscapeDataString(run) + "/batch",
            new() { ["items"] = items.Select(i => new Dictionary<string, string> { ["kind"] = i.Kind, ["text"] = i.Text }).ToList() }, ct).ConfigureAwait(false);
        if (body is not { } b)
        {
            return Fail<UrduBatch>(error);
        }

        return Parse(() =>
        {
            // A missing or non-array items field counts as a malformed answer. Each returned item
            // keeps a null urdu value when the service left it out.
            if (!b.TryGetProperty("items", out var list) || list.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException("items");
            }

            return new UrduBatch(list.EnumerateArray().Select(e => new UrduItem(
                Text(e, "kind") ?? string.Empty, Text(e, "text") ?? string.Empty, Text(e, "urdu"))).ToList(), Int(b, "uses_left"));
        });
    }

    /// <summary>Removes all whitespace from the key and uppercases it.</summary>
    public static string Normalise(string key) =>
        new((key ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray().Select(char.ToUpperInvariant).ToArray());

    private async Task<(JsonElement? Body, ApiError? Error)> PostAsync(string path, Dictionary<string, object?> fields, CancellationToken ct)
    {
        // The caller's fields dictionary is filled in place. The three credential entries
        // overwrite any caller fields with the same names.
        var activation = _activation.Current();
        if (activation is null || string.IsNullOrWhiteSpace(activation.LicenseKey) || string.IsNullOrWhiteSpace(activation.LegacyToken))
        {
            return (null, new ApiError(SyncCodes.NotActivated, "This PC is not activated with a licence key."));
        }

        // Uses the oldest stored device row, and NULLS FIRST puts rows with no created_at ahead of
        // the rest. When the table has no usable id, the activation's own machine id is used.
        var machineId = await _db.ReadAsync(session => session.Scalar(
            "SELECT machine_id FROM v2_device ORDER BY created_at ASC NULLS FIRST LIMIT 1") as string).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(machineId))
        {
            machineId = activation.MachineId;
        }

        if (string.IsNullOrWhiteSpace(machineId))
        {
            return (null, new ApiError(SyncCodes.NotActivated, "This PC is not activated with a licence key."));
        }

        fields["license_key"] = activation.LicenseKey;
        fields["machine_id"] = machineId;
        fields["legacy_token"] = activation.LegacyToken;

        var response = await _api.PostAsync(path, JsonSerializer.SerializeToUtf8Bytes(fields), ct: ct).ConfigureAwait(false);
        if (response.IsSuccess)
        {
            return (response.Body, null);
        }

        // With no error in the response, a code is built from the status, so 503 becomes
        // "http.503", which Fail treats as transient.
        var error = response.Error ?? new ApiError("http." + response.Status.ToString(CultureInfo.InvariantCulture), "QuavaRix Cloud could not answer.");
        JsonElement? body = null;
        // Transient errors outside the translation namespace get a generic connectivity message.
        // Translation-specific errors keep the server's message.
        return (body, response.IsTransient && !error.Code.StartsWith("translation.", StringComparison.Ordinal)
            ? error with { Message = "QuavaRix Cloud could not be reached. Check the internet and try again." }
            : error);
    }

    private static UrduResult<T> Fail<T>(ApiError error)
    {
        // Retry is suggested only for network.* codes, any http.5xx code, http.429 and
        // translation.service_unavailable. For example, "http.404" is reported as not transient.
        var transient = error.Code.StartsWith("network.", StringComparison.Ordinal) || error.Code.StartsWith("http.5", StringComparison.Ordinal) ||
            error.Code == "translation.service_unavailable" || error.Code == "http.429";
        return new UrduResult<T>(default!, error, transient);
    }

    private static UrduResult<T> Parse<T>(Func<T> read)
    {
        try
        {
            // Only format, invalid-operation and key-not-found exceptions are caught; any other
            // exception propagates to the caller.
            return UrduResult<T>.Ok(read());
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // A malformed answer is marked transient, so the caller may try again.
            return new UrduResult<T>(default!, new ApiError("network.unexpected_answer", "QuavaRix Cloud answered in an unexpected shape."), true);
        }
    }

    private static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A number outside the Int32 range, such as 3000000000, also reads as 0.
    /// </summary>
    private static int Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    private static decimal Dec(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) ? d : 0m;
}
