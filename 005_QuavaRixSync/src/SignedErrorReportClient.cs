using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavaRix.Sync;

/// <summary>
/// Forwards already-signed crash reports to <c>POST /api/v1/error-reports</c>, together with the
/// stored activation (<c>license_key</c> + <c>machine_id</c> + <c>legacy_token</c>).
/// </summary>
/// <remarks>
/// <para>
/// This class does NOT sign. Given already-signed reports it only strips the fields listed in
/// <see cref="Withheld"/> from the copy going up and POSTs them. The spooled copy is left untouched.
/// </para>
/// <para>
/// Without a stored activation (licence key, legacy token and a machine id) nothing is sent and
/// <see cref="NotActivated"/> is returned.
/// </para>
/// </remarks>
public sealed class SignedErrorReportClient
{
    /// <summary>
    /// The API takes at most 50 reports per request. A caller handing over more is a caller bug,
    /// failed here rather than sent as something the server rejects.
    /// </summary>
    public const int MaxBatch = 50;

    private readonly SyncApiClient _api;
    private readonly ILegacyActivationSource _activation;
    private readonly Func<string> _machineId;

    /// <summary>
    /// Error code returned when this PC holds no usable activation, so the reports cannot be sent.
    /// </summary>
    public const string NotActivated = "error_reports.not_activated";

    /// <summary>
    /// Field names withheld from a report before it leaves this PC.
    /// </summary>
    public static readonly IReadOnlyList<string> Withheld =
        [
            // The Windows account name.
            "username",
            // The licence key inside each report. The request itself carries it at the top level.
            "license_key",
        ];

    public SignedErrorReportClient(
        SyncApiClient api, ILegacyActivationSource activation, Func<string>? machineId = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        // With no machine id source the fallback yields null, so an activation without a stored
        // machine id always ends in NotActivated.
        _machineId = machineId ?? (static () => null!);
    }

    /// <summary>
    /// Forwards 1-50 already-signed reports. Returns the <c>codes</c> the server stored, or the error.
    /// </summary>
    public async Task<SignedReportResult> SendAsync(
        IReadOnlyList<JsonObject> reports, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(reports);
        // An empty batch and one over MaxBatch both throw before the activation is read, so
        // nothing is sent for them.
        if (reports.Count is 0 or > MaxBatch)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reports), $"Send between 1 and {MaxBatch} reports per request.");
        }

        var proof = Proof();
        // A missing activation is returned as a non-transient error instead of thrown, since
        // retrying cannot help until the PC is activated.
        if (proof is null)
        {
            return new SignedReportResult(
                Array.Empty<string>(),
                new ApiError(NotActivated,
                    "This PC is not activated with a licence key, so it cannot sign a report."),
                IsTransient: false);
        }

        var body = new JsonObject
        {
            ["license_key"] = proof.Value.LicenseKey,
            ["machine_id"] = proof.Value.MachineId,
            ["legacy_token"] = proof.Value.Token,
            ["reports"] = new JsonArray(reports.Select(r => (JsonNode)Redact(r)).ToArray()),
        };

        // The retry decision is taken from the response as is, so a 5xx, 408, 429, transport
        // failure, or 2xx carrying an error envelope is reported as worth retrying.
        var result = await _api.PostAsync(
            "error-reports", JsonSerializer.SerializeToUtf8Bytes(body), null, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            var codes = Array.Empty<string>();
            return new SignedReportResult(
                codes,
                result.Error ?? new ApiError("http." + result.Status.ToString(CultureInfo.InvariantCulture),
                    "QuavaRix Cloud could not answer."),
                result.IsTransient);
        }

        // On success the codes are taken from the body's "codes" array, skipping any entry that is
        // not a string; a missing or non-array "codes" gives an empty list. IsTransient keeps its
        // default false here.
        return new SignedReportResult(
            result.Body.TryGetProperty("codes", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray()
                      .Where(c => c.ValueKind == JsonValueKind.String)
                      .Select(c => c.GetString()!)
                      .ToList()
                : [],
            Error: null);
    }

    /// <summary>
    /// A copy of a signed report with the fields in <see cref="Withheld"/> set to null. The
    /// original report is not changed.
    /// </summary>
    public static JsonObject Redact(JsonObject report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The deep clone is what keeps the caller's report, and so the spooled copy, unchanged;
        // nulling fields on the original would alter it.
        var copy = (JsonObject)report.DeepClone();
        foreach (var name in Withheld)
        {
            // Set to null rather than removed, so the field is still present in the copy sent.
            copy[name] = null;
        }
        return copy;
    }

    /// <summary>
    /// The licence proof from the stored activation. The stored machine id is preferred; only
    /// when it is empty is the current machine id used. All three values are required.
    /// </summary>
    private (string LicenseKey, string MachineId, string Token)? Proof()
    {
        var activation = _activation.Current();
        // Licence key and legacy token must be non-blank; any one missing means no request is
        // made.
        if (activation is null
            || string.IsNullOrWhiteSpace(activation.LicenseKey)
            || string.IsNullOrWhiteSpace(activation.LegacyToken))
        {
            return null;
        }

        // An empty stored machine id falls back to the current one, but a whitespace-only stored
        // id is kept and then makes the proof null below rather than triggering the fallback.
        var machine = !string.IsNullOrEmpty(activation.MachineId) ? activation.MachineId : _machineId();
        return string.IsNullOrWhiteSpace(machine)
            ? null
            : (activation.LicenseKey, machine, activation.LegacyToken);
    }
}

/// <summary>
/// The result of sending reports: the codes the server stored, or the error and whether it is
/// worth retrying.
/// </summary>
public sealed record SignedReportResult(IReadOnlyList<string> Codes, ApiError? Error, bool IsTransient = false)
{
    /// <summary><c>true</c> only when the server accepted the batch — never on no-answer or refusal.</summary>
    public bool IsOk => Error is null;
}

/// <summary>A non-2xx response's error envelope.</summary>
public sealed record ApiError(string Code, string Message, string? Field = null, JsonElement? Details = null)
{
    /// <summary>
    /// Returns null unless Details is an object whose named property is a number that fits in a
    /// long; a fractional or too-large number gives null, not an exception.
    /// </summary>
    public long? DetailLong(string name) =>
        Details is { ValueKind: JsonValueKind.Object } d
        && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n : null;
}

/// <summary>A decoded response: body for 2xx, error envelope otherwise.</summary>
internal sealed class ApiResponse
{
    public int Status { get; init; }
    public JsonElement Body { get; init; }
    public ApiError? Error { get; init; }
    public bool Replayed { get; init; }

    /// <summary>2xx with no error envelope.</summary>
    public bool IsSuccess => Status is >= 200 and < 300 && Error is null;

    /// <summary><c>Status == 0</c>: nothing reached the server (DNS, connect, timeout).</summary>
    public bool IsTransport => Status == 0;

    /// <summary>
    /// <c>Retry-After</c> in seconds, when the server said how long to wait.
    /// </summary>
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>
    /// A 5xx, 408, 429, a transport failure, or a 2xx carrying an error envelope: a failure not
    /// caused by the request itself, so it is worth retrying.
    /// </summary>
    public bool IsTransient => Status is >= 500 or 0 or 408 or 429
                               || (Status is >= 200 and < 300 && Error is not null);
}
