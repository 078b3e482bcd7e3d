using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace QuavaRix.Sync;

/// <summary>Going back with QuavaRix Cloud, on the wire: one named counter moves over, the rest wait for
/// it, and the service ends only when every one of them has sent its last changes.</summary>
public sealed class CloudBackClient : ICloudBackApi
{
    /// <summary>
    /// Anonymous request bodies go out in snake_case, so MainWriter is sent as "main_writer".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly SyncApiClient _api;

    /// <summary>Builds the client.</summary>
    /// <param name="api">The shared HTTP client.</param>
    public CloudBackClient(SyncApiClient api) => _api = api;

    /// <summary>Starts the going back.</summary>
    /// <param name="credential">This device's.</param>
    /// <param name="password">The owner's password, never stored.</param>
    /// <param name="mainWriter">The MAIN counter the owner picked.</param>
    /// <param name="branch">The shop's branch.</param>
    /// <param name="ct">Cancels the wait.</param>
    public async Task<CloudSeatResult<GoingBackState>> StartAsync(DeviceCredential credential, string password,
        long mainWriter, long branch, CancellationToken ct = default) =>
        Parse(await _api.PostAsync(
            "pc/back",
            JsonSerializer.SerializeToUtf8Bytes(new { Password = password, MainWriter = mainWriter, Branch = branch }, Json),
            credential.Token,
            ct).ConfigureAwait(false));

    /// <summary>Reads the going back, and how close every counter is to its last change.</summary>
    /// <param name="credential">This device's.</param>
    /// <param name="ct">Cancels the wait.</param>
    public async Task<CloudSeatResult<GoingBackState>> StatusAsync(DeviceCredential credential, CancellationToken ct = default) =>
        Parse(await _api.GetAsync("pc/back", credential.Token, ct).ConfigureAwait(false));

    /// <summary>Settles it: the service goes back offline, the picked counter stays MAIN and the
    /// others become its tills.</summary>
    /// <param name="credential">This device's.</param>
    /// <param name="mainWriter">The same MAIN counter.</param>
    /// <param name="ct">Cancels the wait.</param>
    public async Task<CloudSeatResult<GoingBackState>> FinishAsync(DeviceCredential credential, long mainWriter,
        CancellationToken ct = default) =>
        Parse(await _api.PostAsync(
            "pc/back/finish",
            JsonSerializer.SerializeToUtf8Bytes(new { MainWriter = mainWriter }, Json),
            credential.Token,
            ct).ConfigureAwait(false));

    private static CloudSeatResult<GoingBackState> Parse(ApiResponse response)
    {
        // A failed HTTP call passes the client's error on unchanged.
        if (!response.IsSuccess)
        {
            return new CloudSeatResult<GoingBackState>(null, response.Error);
        }
        // A successful reply without a "back" object means no going back is under way, and is
        // reported as the "back.none" error.
        if (!response.Body.TryGetProperty("back", out JsonElement back) || back.ValueKind != JsonValueKind.Object)
        {
            return new CloudSeatResult<GoingBackState>(null,
                new ApiError("back.none", "This shop is not going back to QuavaRix Offline.", null));
        }
        return new CloudSeatResult<GoingBackState>(State(back));
    }

    /// <summary>Reads one going-back block.</summary>
    /// <param name="back">The block on the wire.</param>
    public static GoingBackState State(JsonElement back)
    {
        // A missing "pcs" array gives an empty list. Each entry must have writer, branch and role,
        // or reading it throws. A label that is not a string is read as null, and only a literal
        // true counts as drained.
        List<GoingBackPcView> pcs = back.TryGetProperty("pcs", out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(p => new GoingBackPcView(
                p.GetProperty("writer").GetInt64(),
                p.GetProperty("branch").GetInt64(),
                p.TryGetProperty("label", out JsonElement l) && l.ValueKind == JsonValueKind.String ? l.GetString() : null,
                p.GetProperty("role").GetString() ?? string.Empty,
                p.TryGetProperty("drained", out JsonElement d) && d.ValueKind == JsonValueKind.True)).ToList()
            : [];
        // "ready" counts only as literal true. Finished is read from whether "finished_at" is a
        // string, not from a flag. A head that is missing or not a 64-bit integer becomes 0.
        return new GoingBackState(
            back.GetProperty("main_writer").GetInt64(),
            back.GetProperty("branch").GetInt64(),
            back.TryGetProperty("ready", out JsonElement r) && r.ValueKind == JsonValueKind.True,
            back.TryGetProperty("finished_at", out JsonElement fi) && fi.ValueKind == JsonValueKind.String,
            back.TryGetProperty("head", out JsonElement hd) && hd.ValueKind == JsonValueKind.Number && hd.TryGetInt64(out long head) ? head : 0,
            pcs);
    }
}
