using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace QuavaRix.Update;

/// <summary>
/// The one transport an application uses to reach the cloud.
///
/// It speaks nothing but the three operations of <see cref="IReleaseChannel"/> and holds
/// nothing of their business: what counts as compatible, whether a channel may follow a
/// release, what happens after a download are all decided elsewhere. Having no opinions of
/// its own is what lets the same transport carry every product and every channel.
/// </summary>
public sealed class HttpReleaseChannel(HttpClient http, string endpoint) : IReleaseChannel
{
    private readonly string _endpoint = endpoint.TrimEnd('/');

    public async Task<CheckAnswer> CheckAsync(CheckRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(() => http.PostAsync(_endpoint + "/check",
            Json(request, UpdateJson.Default.CheckRequest), cancellationToken)).ConfigureAwait(false);
        await ThrowUnlessOk(response, cancellationToken).ConfigureAwait(false);

        try
        {
            return await response.Content.ReadFromJsonAsync(UpdateJson.Default.CheckAnswer, cancellationToken)
                           .ConfigureAwait(false)
                   ?? throw new ReleaseChannelException("QuavaRix Cloud sent an empty answer.",
                       (int)response.StatusCode);
        }
        catch (JsonException error)
        {
            throw new ReleaseChannelException("QuavaRix Cloud sent an answer that could not be read.",
                (int)response.StatusCode, error: error);
        }
    }

    public async Task ReportAsync(ReportRequest report, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(() => http.PostAsync(_endpoint + "/report",
            Json(report, UpdateJson.Default.ReportRequest), cancellationToken)).ConfigureAwait(false);
        await ThrowUnlessOk(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DownloadResponse> OpenDownloadAsync(string url, long offset, CancellationToken cancellationToken)
    {
        // Bytes are only ever fetched over HTTPS, or from this machine itself.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target) ||
            (target.Scheme != Uri.UriSchemeHttps && !target.IsLoopback))
        {
            throw new ReleaseChannelException("The download address is not an HTTPS address.", 403);
        }

        var request = new HttpRequestMessage(HttpMethod.Get, target);
        if (offset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(offset, null);
        }

        var response = await SendAsync(() => http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellationToken)).ConfigureAwait(false);

        // The file shrank or was replaced since the interruption: its remembered position
        // is no longer a position in anything. Anyone may namegive the cause; only this
        // client knows the partial is worthless.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            response.Dispose();
            request.Dispose();
            return new DownloadResponse(Stream.Null, false, null) { RangeNotSatisfiable = true };
        }

        if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
        {
            var status = (int)response.StatusCode;
            response.Dispose();
            request.Dispose();
            throw new ReleaseChannelException($"The download was refused (HTTP {status}).", status);
        }

        // A 206 out of a ranged request means the offset was honoured; anything else
        // arriving beside it came from a host that pointed the range at bytes that are
        // not the asked ones. Refusing is the honest answer, silently taking it is not.
        var resumed = response.StatusCode == HttpStatusCode.PartialContent &&
                      response.Content.Headers.ContentRange?.From == offset;
        if (response.StatusCode == HttpStatusCode.PartialContent && !resumed)
        {
            var status = (int)response.StatusCode;
            response.Dispose();
            request.Dispose();
            throw new ReleaseChannelException("The server answered a different part of the file than asked.",
                status);
        }

        var total = response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength;
        return new DownloadResponse(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
            resumed,
            total,
            new Owner(response, request));
    }

    private static ByteArrayContent Json<T>(T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
    {
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, type));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return content;
    }

    /// <summary>
    /// HttpClient reports an unreachable host, a reset connection and an expired deadline
    /// all as exceptions that mean nothing to anyone reading a notification. They are put
    /// in words the shop understands while their cause is never hidden from the log.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send)
    {
        try
        {
            return await send().ConfigureAwait(false);
        }
        catch (HttpRequestException error)
        {
            throw new ReleaseChannelException($"QuavaRix Cloud could not be reached: {error.Message}", error: error);
        }
        catch (TaskCanceledException error) when (error.InnerException is TimeoutException)
        {
            throw new ReleaseChannelException("QuavaRix Cloud did not answer in time.", error: error);
        }
    }

    /// <summary>
    /// Anything but an answer is an error, and an answer with nothing to say is still an
    /// error: a client never proceeds as if a refusal were a yes.
    /// </summary>
    private static async Task ThrowUnlessOk(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string? code = null;
        var message = $"QuavaRix Cloud refused the request (HTTP {(int)response.StatusCode}).";
        try
        {
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object)
            {
                code = error.TryGetProperty("code", out var c) ? c.GetString() : null;
                if (error.TryGetProperty("message", out var m) && m.GetString() is { Length: > 0 } words)
                {
                    message = words;
                }
            }
        }
        catch (Exception failure) when (failure is JsonException or HttpRequestException)
        {
            // The refusal is about the verdict, not about unreadable bytes around it.
        }

        throw new ReleaseChannelException(message, (int)response.StatusCode, code);
    }

    /// <summary>Keeps the response and the request it belongs to alive for as long as the caller reads.</summary>
    private sealed class Owner(HttpResponseMessage response, HttpRequestMessage request) : IDisposable
    {
        public void Dispose()
        {
            response.Dispose();
            request.Dispose();
        }
    }
}
