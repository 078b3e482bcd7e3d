using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavaRix.Licensing;

/// <summary>
/// The client of the licence server at <see cref="LicenceServerOptions.BaseUrl"/>: activation,
/// the ping, transfer requests, phone pairing, the splash artwork and the cloud backups. A failed
/// call comes back as a value (<see cref="ApiError"/>, <see cref="ActivationResult"/>,
/// <see cref="PingResult"/>), never as an exception; only the caller's own cancellation throws.
/// </summary>
public sealed class LicenceApiClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// Creates a client over an <see cref="HttpClient"/> with no deadline of its own (see
    /// <see cref="LicenceHttp.CreateClient"/>); each call applies its own timeout from the options.
    /// </summary>
    /// <param name="http">The transport; owned by the caller.</param>
    /// <param name="options">The base URL, product slug and timeouts.</param>
    public LicenceApiClient(HttpClient http, LicenceServerOptions options)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>The options this client calls the server with.</summary>
    public LicenceServerOptions Options { get; }

    /// <summary>
    /// The form a key is compared and stored in: trimmed and upper-case, as the seeding of a
    /// legacy licence stores it.
    /// </summary>
    public static string NormaliseKey(string? licenceKey) =>
        (licenceKey ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>Activates <paramref name="licenceKey"/> for this machine under one product.</summary>
    /// <param name="licenceKey">The key, sent as given.</param>
    /// <param name="machineId">This machine's id, which the seat is bound to.</param>
    /// <param name="shopName">The shop name bound to the seat.</param>
    /// <param name="productSlug">The product the key is tried for; echoed on the result.</param>
    /// <param name="ct">Cancellation.</param>
    /// <param name="timeout">The call's deadline; null keeps <see cref="LicenceServerOptions.RequestTimeout"/>.</param>
    public async Task<ActivationResult> ActivateAsync(
        string licenceKey,
        string machineId,
        string shopName,
        string productSlug,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        var body = new JsonObject
        {
            ["license_key"] = licenceKey,
            ["machine_id"] = machineId,
            ["shop_name"] = shopName,
            ["product"] = productSlug,
            ["app_version"] = Options.AppVersion,
        };
        var reply = await SendJsonAsync(HttpMethod.Post, "/activate", null, body,
            timeout ?? Options.RequestTimeout, ct).ConfigureAwait(false);

        ActivationResult result;
        if (!reply.IsOk)
        {
            result = ActivationResult.FromError(reply.Error, Str(reply.Error.Body, "claimed_at"));
        }
        else if (ReadGrant(reply.Value) is { } grant)
        {
            result = ActivationResult.Succeeded(grant);
        }
        else
        {
            result = ActivationResult.FromError(Unreadable());
        }

        return result with { ProductSlug = productSlug };
    }

    /// <summary>The launch-time check of an activation token: <c>GET /ping</c>.</summary>
    /// <param name="token">The bearer token of the stored activation.</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<PingResult> PingAsync(string token, CancellationToken ct = default)
    {
        var reply = await SendJsonAsync(HttpMethod.Get, "/ping", token, null, Options.PingTimeout, ct)
            .ConfigureAwait(false);
        if (!reply.IsOk)
        {
            return PingResult.FromError(reply.Error);
        }

        var b = reply.Value;
        if (b.ValueKind != JsonValueKind.Object)
        {
            return PingResult.FromError(Unreadable());
        }

        return new PingResult(PingOutcome.Ok, new PingFacts(
            Str(b, "status") ?? string.Empty,
            Bool(b, "is_trial"),
            Str(b, "expires_at"),
            b.TryGetProperty("expires_at", out _),
            (int?)Long(b, "seat_limit"),
            Bool(b, "backup_required"),
            Str(b, "backup_status"),
            (int?)Long(b, "days_since_backup"),
            Str(b, "server_time"),
            (int?)Long(b, "offline_grace_days")));
    }

    /// <summary>Asks for the licence to be moved to this machine under a new shop name.</summary>
    public async Task<ApiResult<TransferReceipt>> RequestTransferAsync(
        string licenceKey,
        string machineId,
        string newShopName,
        string productSlug,
        CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["license_key"] = licenceKey,
            ["machine_id"] = machineId,
            ["shop_name"] = newShopName,
            ["product"] = productSlug,
        };
        var reply = await SendJsonAsync(HttpMethod.Post, "/transfer-request", null, body,
            Options.TransferTimeout, ct).ConfigureAwait(false);
        return Map(reply, b => new TransferReceipt(Str(b, "message") ?? string.Empty));
    }

    /// <summary>A one-time code a phone scans to link itself to this shop.</summary>
    public async Task<ApiResult<PairingCode>> RequestPairingCodeAsync(
        string? token, CancellationToken ct = default)
    {
        var reply = await SendJsonAsync(HttpMethod.Post, "/pairing-code", token, new JsonObject(),
            Options.RequestTimeout, ct).ConfigureAwait(false);
        return Map(reply, b => Str(b, "code") is { Length: > 0 } code
            ? new PairingCode(code, Str(b, "expires_at") ?? string.Empty, Long(b, "expires_in"))
            : null);
    }

    /// <summary>The phones linked to this shop's licence.</summary>
    public async Task<ApiResult<IReadOnlyList<LinkedPhone>>> ListPhonesAsync(
        string? token, CancellationToken ct = default)
    {
        var reply = await SendJsonAsync(HttpMethod.Get, "/phones", token, null, Options.RequestTimeout, ct)
            .ConfigureAwait(false);
        return Map(reply, b => Items(b, "phones")?
            .Select(p => new LinkedPhone(
                Long(p, "id") ?? 0, Str(p, "name") ?? string.Empty, Str(p, "linked_at"), Str(p, "last_seen_at")))
            .ToList() as IReadOnlyList<LinkedPhone>);
    }

    /// <summary>Unlinks one phone.</summary>
    public Task<ApiResult<bool>> RemovePhoneAsync(string? token, long phoneId, CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Delete,
            Options.Endpoint("/phones/" + phoneId.ToString(CultureInfo.InvariantCulture)));
        return ExchangeAsync(request, token, Options.RequestTimeout, (_, _) => Task.FromResult(true), ct);
    }

    /// <summary>The splash and login artwork the portal currently offers.</summary>
    public async Task<ApiResult<SplashManifest>> GetSplashAsync(CancellationToken ct = default)
    {
        var reply = await SendJsonAsync(HttpMethod.Get, "/splash", null, null, Options.ManifestTimeout, ct)
            .ConfigureAwait(false);
        return Map(reply, b => b.ValueKind == JsonValueKind.Object
            ? new SplashManifest(Str(b, "version"), Artworks(b, "splashes"), Artworks(b, "logins"))
            : null);
    }

    /// <summary>Downloads an absolute URL into <paramref name="destination"/>; the value is the byte count.</summary>
    public Task<ApiResult<long>> DownloadFileAsync(
        Uri uri, Stream destination, TimeSpan timeout, CancellationToken ct = default) =>
        ExchangeAsync(new HttpRequestMessage(HttpMethod.Get, uri), null, timeout,
            (response, token) => CopyAsync(response, destination, token), ct);

    /// <summary>Uploads one backup ZIP as a restore point of this shop.</summary>
    public async Task<ApiResult<BackupUploadReceipt>> UploadBackupAsync(
        string? token, Stream file, string fileName, CancellationToken ct = default)
    {
        var form = new MultipartFormDataContent();
        var part = new StreamContent(file);
        part.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(part, "backup", fileName);
        var request = new HttpRequestMessage(HttpMethod.Post, Options.Endpoint("/backups")) { Content = form };
        var reply = await ExchangeAsync(request, token, Options.FileDownloadTimeout, ReadJsonAsync, ct)
            .ConfigureAwait(false);
        return Map(reply, b => new BackupUploadReceipt(
            Str(b, "message") ?? string.Empty,
            Long(b, "backup_id") ?? Long(b, "id"),
            Str(b, "filename") ?? fileName,
            Str(b, "size") ?? string.Empty,
            Str(b, "created_at") ?? string.Empty));
    }

    /// <summary>The shop's restore points, as the server lists them.</summary>
    public async Task<ApiResult<IReadOnlyList<BackupEntry>>> ListBackupsAsync(
        string? token, CancellationToken ct = default)
    {
        var reply = await SendJsonAsync(HttpMethod.Get, "/backups", token, null, Options.RequestTimeout, ct)
            .ConfigureAwait(false);
        return Map(reply, b => Items(b, "backups")?
            .Select(e => new BackupEntry(
                Long(e, "id") ?? 0,
                Str(e, "filename") ?? string.Empty,
                Str(e, "size") ?? string.Empty,
                Str(e, "created_at") ?? string.Empty,
                Bool(e, "this_device") ?? false))
            .ToList() as IReadOnlyList<BackupEntry>);
    }

    /// <summary>Downloads one restore point into <paramref name="destination"/>; the value is the byte count.</summary>
    public Task<ApiResult<long>> DownloadBackupAsync(
        string? token, long backupId, Stream destination, CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Get,
            Options.Endpoint("/backups/" + backupId.ToString(CultureInfo.InvariantCulture) + "/download"));
        return ExchangeAsync(request, token, Options.FileDownloadTimeout,
            (response, t) => CopyAsync(response, destination, t), ct);
    }

    // ------------------------------------------------------------------
    // transport
    // ------------------------------------------------------------------

    private Task<ApiResult<JsonElement>> SendJsonAsync(
        HttpMethod method, string path, string? token, JsonObject? body, TimeSpan timeout, CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, Options.Endpoint(path));
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        return ExchangeAsync(request, token, timeout, ReadJsonAsync, ct);
    }

    /// <summary>
    /// Sends one request under its own deadline and turns every failure into an
    /// <see cref="ApiError"/>: a non-2xx status with the server's code and message, a transport
    /// failure, or a body that could not be read.
    /// </summary>
    private async Task<ApiResult<T>> ExchangeAsync<T>(
        HttpRequestMessage request,
        string? token,
        TimeSpan timeout,
        Func<HttpResponseMessage, CancellationToken, Task<T>> read,
        CancellationToken ct)
    {
        using (request)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            deadline.CancelAfter(timeout);
            try
            {
                using var response = await _http
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                    .ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return ApiResult<T>.Fail(await ReadErrorAsync(response, deadline.Token).ConfigureAwait(false));
                }

                return ApiResult<T>.Ok(await read(response, deadline.Token).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return ApiResult<T>.Fail(new ApiError(ApiErrorKind.Timeout, null, null,
                    "The licence server did not answer in time: it is unreachable from here."));
            }
            catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
            {
                return ApiResult<T>.Fail(new ApiError(ApiErrorKind.Tls, null, null,
                    "The secure connection to the licence server failed: " + e.Message));
            }
            catch (Exception e) when (e is HttpRequestException or IOException)
            {
                return ApiResult<T>.Fail(new ApiError(ApiErrorKind.Network, null, null,
                    "The licence server is unreachable. Check the internet connection. (" + e.Message + ")"));
            }
            catch (JsonException)
            {
                return ApiResult<T>.Fail(Unreadable());
            }
        }
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(body, default, ct).ConfigureAwait(false);
        return document.RootElement.Clone();
    }

    private static async Task<long> CopyAsync(HttpResponseMessage response, Stream destination, CancellationToken ct)
    {
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
        }

        return total;
    }

    /// <summary>
    /// The server's refusal: <c>code</c> (or the <c>error</c> text) as the code, <c>message</c>
    /// (or the <c>error</c> text) as the message; a body that is not JSON leaves both to the status.
    /// </summary>
    private static async Task<ApiError> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        JsonElement body = default;
        try
        {
            body = await ReadJsonAsync(response, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Not JSON: the status alone speaks.
        }

        return new ApiError(ApiErrorKind.Http, status,
            Str(body, "code") ?? Str(body, "error"),
            Str(body, "message") ?? Str(body, "error") ?? $"The licence server answered {status}.")
        {
            Body = body,
        };
    }

    private static ApiError Unreadable() => new(ApiErrorKind.InvalidResponse, null, null,
        "The licence server's answer could not be read.");

    /// <summary>Reads a JSON answer into a value; a null read is an unreadable answer.</summary>
    private static ApiResult<T> Map<T>(ApiResult<JsonElement> reply, Func<JsonElement, T?> read)
        where T : class
    {
        if (!reply.IsOk)
        {
            return ApiResult<T>.Fail(reply.Error);
        }

        return read(reply.Value) is { } value ? ApiResult<T>.Ok(value) : ApiResult<T>.Fail(Unreadable());
    }

    private static ActivationGrant? ReadGrant(JsonElement b) =>
        Str(b, "token") is { Length: > 0 } token
            ? new ActivationGrant(
                token,
                Long(b, "customer_id") ?? 0,
                Str(b, "customer_name"),
                Str(b, "shop_name"),
                Str(b, "product"),
                Str(b, "expires_at"),
                Str(b, "token_expires_at"),
                Bool(b, "is_trial") ?? false,
                (int?)Long(b, "seat_limit"))
            : null;

    private static IReadOnlyList<SplashArtwork> Artworks(JsonElement b, string name) =>
        (Items(b, name) ?? Enumerable.Empty<JsonElement>())
        .Select(a => new SplashArtwork(
            Long(a, "id"),
            Str(a, "url"),
            Str(a, "checksum"),
            Long(a, "bytes"),
            (int?)Long(a, "width"),
            (int?)Long(a, "height"),
            Str(a, "caption")))
        .ToList();

    /// <summary>The array at the root, or under <paramref name="name"/>; null when there is none.</summary>
    private static IEnumerable<JsonElement>? Items(JsonElement b, string name)
    {
        if (b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var inner))
        {
            b = inner;
        }

        return b.ValueKind == JsonValueKind.Array ? b.EnumerateArray() : null;
    }

    private static string? Str(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static long? Long(JsonElement b, string name)
    {
        if (b.ValueKind != JsonValueKind.Object || !b.TryGetProperty(name, out var v))
        {
            return null;
        }

        return v.ValueKind switch
        {
            JsonValueKind.Number when v.TryGetInt64(out var n) => n,
            JsonValueKind.String when long.TryParse(v.GetString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var n) => n,
            _ => null,
        };
    }

    private static bool? Bool(JsonElement b, string name)
    {
        if (b.ValueKind != JsonValueKind.Object || !b.TryGetProperty(name, out var v))
        {
            return null;
        }

        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when v.TryGetInt64(out var n) => n != 0,
            _ => null,
        };
    }
}
