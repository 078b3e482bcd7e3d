using System.Text.Json;

namespace QuavaRix.Update.WhatsApp;

/// <summary>
/// Walks the queue one message at a time, at the pace the shopkeeper's policy names.
///
/// A message is not handed over until the last one has been answered and a jittered pause
/// has passed. The policy's quiet window holds unsent messages until morning rather than
/// spending them at night; its daily cap stops a long list without refusing the whole list
/// on day one.
///
/// Phone replies come back through the same agent. "stop" and "start" replies are recorded
/// as results.
/// </summary>
public sealed class WhatsAppSender(
    WhatsAppQueue queue,
    Func<WhatsAppAgentClient?> agent,
    IUpdateClock clock,
    IUpdateLog log,
    Func<double>? random = null)
{
    /// <summary>After this many tries a row gives up; the reason is kept on it.</summary>
    public const int MaxTries = 6;
    private static readonly TimeSpan[] Backoff = [
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromHours(1), TimeSpan.FromHours(3)];

    /// <summary>
    /// Some refusals: the number is bad, or it has no account — trying again says the same
    /// thing. Anything else may just be WhatsApp having a moment, so it gets the full ladder
    /// before giving up.
    /// </summary>
    private static readonly HashSet<string> Final = new(StringComparer.Ordinal)
        { "not_on_whatsapp", "bad_number", "no_file", "empty" };
    /// <summary>
    /// The source of randomness can be passed in, so the pause jitter can be fixed when testing.
    /// </summary>
    private readonly Func<double> _random = random ?? Random.Shared.NextDouble;
    /// <summary>
    /// Starts at zero; every Wake adds a count, so several wakes may each end one wait.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);

    /// <summary>Shorten the wait: something was just queued and should not sit behind one.</summary>
    public void Wake() => _wake.Release();

    /// <summary>Waiting now, and sent today — for the shopkeeper's status line.</summary>
    public (int Waiting, int SentToday) Counts()
    {
        var file = queue.Snapshot();
        var today = clock.Now.Date;
        return (file.Items.Count(i => i.State == "waiting"),
            file.Items.Count(i => i.State == "sent" && i.DoneAt is { } at && at.Date == today));
    }

    /// <summary>Run until the app stops. Every pass ends with a wait, so no failure is a busy loop.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TimeSpan wait;
            try { wait = await StepAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.Info("WhatsApp sending failed: " + ex); wait = TimeSpan.FromMinutes(1); }

        try
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Whichever ends first, the queue being woken or the delay, starts the next pass.
            await Task.WhenAny(_wake.WaitAsync(stop.Token), clock.Delay(wait, stop.Token)).ConfigureAwait(false);
            // Cancelling the linked source stops the wait that lost, so it cannot later take a
            // Wake meant for the next pass.
            await stop.CancelAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
        }
    }

    /// <summary>One turn of the walk: read mail, then send at most one message (or wait).</summary>
    internal async Task<TimeSpan> StepAsync(CancellationToken cancellationToken)
    {
        var client = agent();
        if (client is null) return TimeSpan.FromSeconds(15);

        await ReadEventsAsync(client, cancellationToken).ConfigureAwait(false);

        var now = clock.Now;
        var file = queue.Snapshot();
        // The stored policy is clamped before use, so hand-edited values still give a usable pace
        // and cap.
        var policy = file.Policy.Clamped();

        var next = file.Items.Where(i => i.State == "waiting")
            .OrderBy(i => i.NextAt).ThenBy(i => i.QueuedAt).FirstOrDefault();
        if (next is null) return TimeSpan.FromSeconds(30);

        if (policy.IsQuiet(now.Hour))
        {
            var resumes = now.Date.AddHours(policy.QuietUntil);
            // A resume hour already passed today means tomorrow, for quiet hours that run past
            // midnight.
            if (resumes < now.DateTime) resumes = resumes.AddDays(1);
            // At most ten minutes, so a change to the policy takes effect soon.
            return Min((new DateTimeOffset(resumes, now.Offset)) - now, TimeSpan.FromMinutes(10));
        }

        // The cap counts only rows sent today and still kept; failed and cancelled rows do not use
        // it up.
        if (file.Items.Count(i => i.State == "sent" && i.DoneAt is { } at && at.Date == now.Date) >= policy.DailyLimit)
        {
            var tomorrow = now.Date.AddDays(1);
            return Min(new DateTimeOffset(tomorrow, now.Offset) - now, TimeSpan.FromMinutes(30));
        }

        if (file.LastSend is { } last)
        {
            // The pause varies from 80% to 120% of PauseSeconds; with 30 seconds, from 24 to 36.
            var pause = TimeSpan.FromSeconds(policy.PauseSeconds * (0.8 + 0.4 * _random()));
            if (now - last < pause) return pause - (now - last);
        }

        // A row in backoff waits its turn; no other row jumps ahead, because the earliest NextAt
        // was chosen.
        if (next.NextAt > now) return Min(next.NextAt - now, TimeSpan.FromSeconds(30));

        var status = await client.StatusAsync(cancellationToken).ConfigureAwait(false);
        if (status.Value is not { Status: "open" }) return TimeSpan.FromSeconds(15); // not linked, or busy

        var result = await client.SendAsync(new AgentMessage
        {
            To = next.To, Text = next.Text, File = next.File,
            Kind = next.Kind == "image" ? "image" : null,
            FileName = next.Kind == "pdf" ? next.FileName : null,
            MimeType = next.Kind == "pdf" ? "application/pdf" : null,
        }, cancellationToken).ConfigureAwait(false);

        now = clock.Now; // after the send, which can take a while
        var tries = next.Tries + 1;
        WhatsAppQueueItem updated;
        if (result.IsOk)
        {
            updated = next with { State = "sent", Tries = tries, WaId = result.Value!.Id, Detail = null };
        }
        else if (result.Error?.Error == "not_linked")
        {
            // The row is left unchanged and LastSend is not set, so the next pass tries again
            // after the link returns.
            return TimeSpan.FromSeconds(15); // do not count this as a try
        }
        else if (result.Error?.Error is { } code && Final.Contains(code))
        {
            updated = next with { State = "failed", Tries = tries, Detail = result.Error.Message ?? code };
        }
        else if (tries >= MaxTries)
        {
            updated = next with { State = "failed", Tries = tries, Detail = $"Not sent after {tries} tries: " + (result.Error?.Message ?? "no answer") };
        }
        else
        {
            // Try 1 waits 1 minute, try 2 waits 5, and so on up to 3 hours; with MaxTries 6, the
            // fifth failure is the last one to wait.
            updated = next with { Tries = tries, NextAt = now + Backoff[Math.Min(tries - 1, Backoff.Length - 1)], Detail = result.Error?.Message };
        }

        // The change starts from a fresh file, not the snapshot, so a Cancel or Accept made during
        // the send is kept.
        queue.Change(f => (queue.Finish(f, updated, now) with { LastSend = now }, 0));
        if (updated.State == "failed") log.Info($"WhatsApp message {updated.Id} failed: {updated.Detail}");
        return TimeSpan.FromSeconds(1);
    }

    /// <summary>Read the phone's mail: replies and receipts into the results.</summary>
    private async Task ReadEventsAsync(WhatsAppAgentClient client, CancellationToken cancellationToken)
    {
        var cursor = queue.Snapshot().AgentEvents;
        var answer = await client.EventsAsync(cursor, cancellationToken).ConfigureAwait(false);
        var events = answer.Value;
        if (events is null) return; // no answer — the next pass asks again
        // An empty batch that does not move the cursor back needs no write.
        if (events.Events.Count == 0 && events.Last >= cursor) return;

        queue.Change(file =>
        {
            foreach (var msg in events.Events)
            {
                var at = DateTimeOffset.FromUnixTimeSeconds(msg.At).ToOffset(clock.Now.Offset);
                switch (msg.Type)
                {
                    case "receipt" when msg.Id is not null && msg.Status is "delivered" or "read" or "played":
                        file = WhatsAppQueue.AddResult(file, new() { Kind = "receipt", WaId = msg.Id, Receipt = msg.Status, At = at });
                        break;

                    case "incoming":
                        var command = Command(msg.Text);
                        if (command is not null && msg.From is not null)
                            file = WhatsAppQueue.AddResult(file, new() { Kind = command, Number = msg.From, Name = msg.Name, Text = msg.Text, At = at });
                        break;
                }
            }
            // The cursor moves to the highest seq seen, or to the agent's own last when there were
            // no events, so nothing is read twice.
            return (file with { AgentEvents = events.Events.Count > 0 ? events.Events.Max(e => e.Seq) : events.Last }, 0);
        });
    }

    /// <summary>
    /// What a phone reply means, or nothing: stop or start, in English or Urdu.
    /// </summary>
    internal static string? Command(string? text)
    {
        // Punctuation is dropped and case is folded, so "Stop!" and "stop." both mean stop.
        var word = new string((text ?? string.Empty).Trim().Where(c => !char.IsPunctuation(c)).ToArray()).Trim().ToUpperInvariant();
        return word switch
        {
            "STOP" or "UNSUBSCRIBE" or "بند" or "بند کریں" => "stop",
            "START" or "شروع" => "start",
            _ => null,
        };
    }

    /// <summary>
    /// The smaller of the two, never below zero, so a moment already passed means no wait.
    /// </summary>
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? (a < TimeSpan.Zero ? TimeSpan.Zero : a) : b;
}
