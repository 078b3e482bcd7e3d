using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace QuavaRix.Update.WhatsApp;

/// <summary>An agent's answer: the value, or what went wrong.</summary>
public sealed record AgentResult<T>(T? Value, AgentError? Error)
{
    public bool IsOk => Error is null && Value is not null;
}

/// <summary>
/// Speaks to the WhatsApp agent over loopback HTTP, on the port and with the token the service
/// started it with. Never throws for a failed call: an agent that is not there is an answer too.
/// </summary>
public sealed class WhatsAppAgentClient(HttpClient http, int port, string token)
{
    private readonly Uri _base = new("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");

    public Task<AgentResult<AgentView>> StatusAsync(CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, "status", null, UpdateJson.Default.AgentView, cancellationToken);

    public Task<AgentResult<AgentSent>> SendAsync(AgentMessage message, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Post, "send", JsonSerializer.SerializeToUtf8Bytes(message, UpdateJson.Default.AgentMessage),
            UpdateJson.Default.AgentSent, cancellationToken);

    /// <summary>The events after <paramref name="after"/>.</summary>
    public Task<AgentResult<AgentEvents>> EventsAsync(long after, CancellationToken cancellationToken = default) =>
        CallAsync(HttpMethod.Get, "events?after=" + after.ToString(CultureInfo.InvariantCulture), null,
            UpdateJson.Default.AgentEvents, cancellationToken);

    private async Task<AgentResult<T>> CallAsync<T>(HttpMethod method, string path, byte[]? body,
        JsonTypeInfo<T> type, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        try
        {
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The agent says why in its own error shape; anything else is reported by status.
                AgentError? error = null;
                try { error = JsonSerializer.Deserialize(bytes, UpdateJson.Default.AgentError); }
                catch (JsonException) { }
                return new(default, error is { Error: not null } ? error
                    : new AgentError { Error = "http_" + (int)response.StatusCode, Message = $"The WhatsApp agent answered HTTP {(int)response.StatusCode}." });
            }
            var value = JsonSerializer.Deserialize(bytes, type);
            return value is null
                ? new(default, new AgentError { Error = "no_answer", Message = "The WhatsApp agent sent an empty answer." })
                : new(value, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new(default, new AgentError { Error = "unreachable", Message = "The WhatsApp agent did not answer: " + ex.Message });
        }
    }
}
