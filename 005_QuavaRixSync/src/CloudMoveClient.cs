/*
 * Wraps the cloud's move endpoints on top of a shared SyncApiClient. Each call either passes the
 * API error back unchanged or parses the JSON body into a typed result. StartAsync sends the login
 * and machine identity and gets back a ticket; the ticket's move id and token address every later
 * status, upload, verify, switch and cancel call. State-returning calls go through State and
 * ParseState, whose Str/Long helpers turn missing or wrong-typed fields into defaults instead of
 * throwing. Sending credentials and downloading the master copy delegate to a new CloudSeatClient
 * built on the same api.
 */
using System.Globalization;
using System.Text.Json;
using QuavaRix.Data;
using QuavaRix.Data.Replication;

namespace QuavaRix.Sync;

/// <summary>
/// Talks to QuavaRix Cloud's <c>/pc/move</c> endpoints: starting a move, uploading the snapshot,
/// verifying it, switching the seat over and cancelling.
/// </summary>
/// <remarks>
/// Reuses <see cref="CloudSeatClient"/>'s <c>SendCredentialsAsync</c>/<c>DownloadAsync</c> for
/// the move's target seat, the same way a regular activation does.
/// </remarks>
public sealed class CloudMoveClient : ICloudMoveApi
{
    /// <summary>
    /// Lower snake_case naming for serialization, matching the anonymous body's property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private SyncApiClient _api;

    public CloudMoveClient(SyncApiClient api)
    {
        this._api = api;
    }

    public async Task<CloudSeatResult<MoveTicket>> StartAsync(MoveStartRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the login is trimmed; the password is sent exactly as given.
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            login = request.Login.Trim(),
            password = request.Password,
            machine_id = request.MachineId,
            install_id = request.InstallId,
            pc_name = request.PcName,
            app_version = request.AppVersion,
            lineage = request.Lineage,
            enrolled_tenant_id = request.EnrolledTenantId,
            invoice_prefix = request.InvoicePrefix,
            drawer_name = request.DrawerName
        }, Json);

        // No token is passed here because the move has no ticket yet; every later call passes
        // ticket.Token.
        var response = await _api.PostAsync("pc/move", body, null, ct).ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            // A failed call yields a result with no value, carrying the API's own error.
            return new CloudSeatResult<MoveTicket>(null, response.Error, null);
        }

        return new CloudSeatResult<MoveTicket>(Ticket(response.Body), null, null);
    }

    /// <summary>The ticket in an answer of <c>pc/move</c>; also read by <see cref="SyncApiClient.SignInForSeatAsync"/>.</summary>
    internal static MoveTicket Ticket(JsonElement body)
    {
        // GetProperty throws KeyNotFoundException when "move" is absent, whereas a missing shop or
        // plan becomes a default JsonElement that Str and Long read as absent.
        var move = body.GetProperty("move");
        var shop = body.TryGetProperty("shop", out var s) ? s : default;
        var plan = body.TryGetProperty("plan", out var p) ? p : default;
        // A missing id, token or shop name becomes an empty string, a missing state becomes
        // "open", and the plan's pcs count is narrowed from long to int.
        return new MoveTicket(
            Str(move, "id") ?? string.Empty,
            Str(move, "token") ?? string.Empty,
            Str(shop, "name") ?? string.Empty,
            Str(move, "state") ?? "open",
            Str(plan, "name"),
            (int?)Long(plan, "pcs"));
    }

    public async Task<CloudSeatResult<MoveCloudState>> StatusAsync(MoveTicket ticket, CancellationToken ct = default) =>
        State(await _api.GetAsync($"pc/move/{ticket.MoveId}", ticket.Token, ct).ConfigureAwait(false));

    public async Task<CloudSeatResult<MoveCloudState>> UploadAsync(
        MoveTicket ticket, long offset, byte[] piece, long size, string sha256, CancellationToken ct = default)
    {
        // Invariant culture keeps the offset and size as plain digits, e.g. 1048576, whatever the
        // machine's locale.
        var headers = new Dictionary<string, string>
        {
            ["X-Move-Offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["X-Move-Size"] = size.ToString(CultureInfo.InvariantCulture),
            ["X-Move-Sha256"] = sha256
        };
        // Each piece gets a five-minute timeout.
        return State(await _api.PutBytesAsync($"pc/move/{ticket.MoveId}/snapshot", piece, ticket.Token,
            headers, TimeSpan.FromMinutes(5), ct)
            .ConfigureAwait(false));
    }

    public async Task<CloudSeatResult<MoveCloudState>> VerifyAsync(MoveTicket ticket, CancellationToken ct = default) =>
        State(await _api.PostAsync($"pc/move/{ticket.MoveId}/verify", "{}"u8.ToArray(), ticket.Token, ct).ConfigureAwait(false));

    public async Task<CloudSeatResult<SeatGrant>> SwitchAsync(MoveTicket ticket, CancellationToken ct = default)
    {
        var response = await _api.PostAsync($"pc/move/{ticket.MoveId}/switch", "{}"u8.ToArray(), ticket.Token, ct).ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            return new CloudSeatResult<SeatGrant>(null, response.Error, null);
        }
        // A successful reply can still lack fields the grant needs; ParseGrant's
        // KeyNotFoundException or InvalidOperationException becomes a network.unexpected_answer
        // error instead of escaping.
        try
        {
            return new CloudSeatResult<SeatGrant>(CloudSeatClient.ParseGrant(response.Body), null, null);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException)
        {
            return new CloudSeatResult<SeatGrant>(null, new ApiError(
                "network.unexpected_answer",
                "QuavaRix Cloud's answer to the switch was incomplete. Try again.", null, null), null);
        }
    }

    public async Task<CloudSeatResult<MoveCloudState>> CancelAsync(MoveTicket ticket, CancellationToken ct = default) =>
        State(await _api.PostAsync($"pc/move/{ticket.MoveId}/cancel", "{}"u8.ToArray(), ticket.Token, ct).ConfigureAwait(false));

    /// <summary>Same finalize as a regular activation — see the class summary.</summary>
    public Task<CloudSeatResult<string>> SendCredentialsAsync(AgroDatabase db, DeviceCredential credential, CancellationToken ct = default) =>
        new CloudSeatClient(_api).SendCredentialsAsync(db, credential, ct);

    /// <inheritdoc />
    /// <remarks>Same envelope as a regular activation — see the class summary.</remarks>
    public Task<CloudSeatResult<MasterCopy>> DownloadAsync(DeviceCredential credential, CancellationToken ct = default) =>
        new CloudSeatClient(_api).DownloadAsync(credential, ct);

    private static CloudSeatResult<MoveCloudState> State(ApiResponse response)
    {
        if (!response.IsSuccess)
        {
            return new CloudSeatResult<MoveCloudState>(null, response.Error, null);
        }
        // Accepts a state either wrapped as {"move":{...}} or given as the bare object.
        var move = response.Body.TryGetProperty("move", out var m) ? m : response.Body;
        return new CloudSeatResult<MoveCloudState>(ParseState(move), null, null);
    }

    internal static MoveCloudState ParseState(JsonElement move)
    {
        MoveVerdict? verdict = null;
        // A verdict is built only when "verdict" is a JSON object; missing counts become 0, and
        // only string entries of "differences" are kept, so ["a", 3] gives ["a"].
        if (move.TryGetProperty("verdict", out var v) && v.ValueKind == JsonValueKind.Object)
        {
            verdict = new MoveVerdict(
                (int?)Long(v, "tables") ?? 0,
                Long(v, "rows") ?? 0,
                (int?)Long(v, "figures") ?? 0,
                (int?)Long(v, "last_numbers") ?? 0,
                v.TryGetProperty("differences", out var d) && d.ValueKind == JsonValueKind.Array
                    ? [.. d.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!)]
                    : []);
        }
        // The received byte count defaults to 0, and the error stays null when absent.
        return new MoveCloudState(
            Str(move, "id") ?? string.Empty,
            Str(move, "state") ?? "open",
            Long(move, "received") ?? 0,
            verdict,
            Str(move, "error"));
    }

    /// <summary>
    /// Returns null unless e is an object and the property is a JSON string, so an Undefined
    /// element from a missing parent is harmless.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// TryGetInt64 rejects fractions and out-of-range values, so 1.5 yields null rather than a
    /// truncated 1.
    /// </summary>
    private static long? Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt64(out var result) ? result : null;
}
