using QuavaRix.Data;
using QuavaRix.Data.Replication;
using System.Net;
using System.Text.Json;

namespace QuavaRix.Sync;

/// <summary>
/// Waits at the cloud's doorbell with the ticket of the last feed pull;
/// a ring triggers a feed pull of the puller. The cursor rides along in
/// every request. A 401 (ticket refused) falls to a plain pull for a
/// fresh ticket; network trouble is waited out.
/// </summary>
public sealed class Doorbell
{
    private readonly HttpClient http;
    private readonly FeedPuller puller;
    private readonly AgroDatabase db;
    private readonly Func<CancellationToken, Task>? afterPull;

    public Doorbell(HttpClient http, FeedPuller puller, AgroDatabase db,
        Func<CancellationToken, Task>? afterPull = null)
    {
        this.http = http;
        this.puller = puller;
        this.db = db;
        this.afterPull = afterPull;
    }

    /// <summary>How long one waiting request of the bell lives.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(40);

    /// <summary>How many rings the doorbell has answered so far.</summary>
    public long Rings { get; private set; }

    public async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var bell = puller.Doorbell;
                // Without a ticket there is nothing to wait on, so a plain pull fetches one. If
                // none comes back, the next try backs off.
                if (bell is null)
                {
                    await puller.PullAsync(ct).ConfigureAwait(false);
                    if (puller.Doorbell is null)
                        await Task.Delay(Delay(++failures), ct).ConfigureAwait(false);
                    continue;
                }

                var cursor = await db.ReadAsync(TwoWayState.FeedCursor)
                    .ConfigureAwait(false);
                // The linked source ends a single long wait after RequestTimeout while still
                // honouring shutdown.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(RequestTimeout);

                // The cursor is written in invariant culture so the number never picks up local
                // separators.
                var url = $"{bell.Url}?shop={Uri.EscapeDataString(bell.Shop)}"
                    + $"&cursor={cursor.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("X-QuavaRix-Ticket", bell.Ticket);
                using var response = await http.SendAsync(request, timeout.Token)
                    .ConfigureAwait(false);
                // A refused ticket is renewed by a plain pull, which stores a new ticket in
                // puller.Doorbell.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await puller.PullAsync(ct).ConfigureAwait(false);
                    if (puller.Doorbell is null || puller.Doorbell.Ticket == bell.Ticket)
                        await Task.Delay(Delay(++failures), ct).ConfigureAwait(false);
                    continue;
                }

                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync(timeout.Token)
                    .ConfigureAwait(false);
                using var body = JsonDocument.Parse(json);
                // Backoff resets only after a full, parsed answer.
                failures = 0;
                if (body.RootElement.TryGetProperty("moved", out var moved) &&
                    moved.ValueKind == JsonValueKind.True)
                {
                    Rings++;
                    await puller.PullAsync(ct).ConfigureAwait(false);
                    if (afterPull is not null)
                        await afterPull(ct).ConfigureAwait(false);
                }
                // An idle answer: wait again at once.
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                or IOException or JsonException)
            {
                try
                {
                    await Task.Delay(Delay(++failures), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>1 s doubling to a 32 s cap; the cloud must not be hammered.</summary>
    private static TimeSpan Delay(int failures) =>
        TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, Math.Min(failures, 6) - 1)));
}
