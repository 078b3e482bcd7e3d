/*
 * Relays queued WhatsApp messages to the agent through the send delegate and folds the agent's
 * results back into WhatsAppOutbox. Start runs one background loop that calls RoundAsync and waits
 * 15 seconds between rounds, skipping the round while the PC is a till, until Stop cancels the
 * shared token. Each round sends the policy, then every queued message, then fetches the results
 * newer than the cursor saved in a small JSON file.
 */
using System.Globalization;
using System.Text.Json;
using QuavaRix.Data;
using QuavaRix.Domain.WhatsApp;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Desktop.Services.WhatsApp;

/// <summary>
/// Moves the shop's WhatsApp queue (<see cref="WhatsAppOutbox"/>) to the update service's agent over its pipe,
/// and brings the agent's results back into the queue: each message's state, read receipts, and customers
/// who sent STOP or START. Runs on the counter that holds the data, never on a till. The results cursor is
/// kept in <c>bridgeFile</c>, so nothing is applied twice across restarts.
/// </summary>
public sealed class WhatsAppRelay(
    AgroDatabase database,
    Func<PipeRequest, CancellationToken, Task<PipeResponse?>> send,
    IWhatsAppAttachments attachments,
    Func<bool> isTill,
    string bridgeFile,
    Action<string> warn)
{
    /// <summary>How often the queue and the results are looked at.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(15);

    private readonly WhatsAppOutbox _outbox = new(database);
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    /// <summary>
    /// The ??= keeps a single loop: later calls find _loop set and start nothing, even after Stop,
    /// since _stop is never renewed.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    public void Stop() => _stop.Cancel();

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!isTill()) await RoundAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Any other failure in a round is only logged, so one bad pass does not end the
                // loop; OutOfMemoryException is not caught and ends the loop task.
                warn("WhatsApp relay: " + e.Message);
            }
            try { await Task.Delay(Every, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One pass: the owner's sending policy, the queued messages out, the results in.</summary>
    public async Task RoundAsync(CancellationToken ct)
    {
        var rules = WhatsAppRules.Read(database);
        // With sending turned off, nothing is sent and no results are fetched either.
        if (!rules.Enabled) return;

        // The agent is told the owner's pace, daily limit and quiet hours before it sends anything.
        if (await send(new PipeRequest
            {
                Op = "whatsapp-policy",
                WhatsAppPolicy = new WhatsAppPolicy
                {
                    PauseSeconds = rules.PauseSeconds,
                    DailyLimit = rules.DailyLimit,
                    QuietFrom = rules.QuietFrom,
                    QuietUntil = rules.QuietUntil,
                },
            }, ct).ConfigureAwait(false) is not { Ok: true })
            return;

        // Messages go out one at a time in the order Queued returns them, each with the rule for
        // its own event.
        foreach (var message in _outbox.Queued())
        {
            ct.ThrowIfCancellationRequested();
            await HandOverAsync(message, rules.For(message.Event), ct).ConfigureAwait(false);
        }

        await ApplyResultsAsync(ct).ConfigureAwait(false);
    }

    private async Task HandOverAsync(WhatsAppMessage message, WhatsAppRule rule, CancellationToken ct)
    {
        // A blank template falls back to the event's default text.
        var template = string.IsNullOrWhiteSpace(rule.Template) ? WhatsAppTemplates.DefaultFor(message.Event) : rule.Template;
        var text = WhatsAppTemplates.Render(template, WhatsAppDocuments.Values(database, message));

        WhatsAppAttachment? file = null;
        // A document is built only when the rule asks for more than text and the event has one;
        // otherwise Kind is "text" with no attachment.
        if (rule.Content != WhatsAppContent.Text && WhatsAppContent.HasDocument(message.Event))
            file = await attachments.BuildAsync(message, rule.Content, rule.Hide, ct).ConfigureAwait(false);

        var answer = await send(new PipeRequest
        {
            Op = "whatsapp-send",
            WhatsAppMessage = new WhatsAppHandOver
            {
                Id = message.Uuid,
                To = message.ToNumber,
                Text = text,
                Kind = file?.Kind ?? "text",
                Attachment = file is null ? null : Convert.ToBase64String(file.Bytes),
                FileName = file?.FileName,
            },
        }, ct).ConfigureAwait(false);

        // No answer: the service is not running; the message stays queued for the next pass.
        if (answer is null) return;
        // Accepted marks it handed, and Ok with a reason marks it failed; Ok without acceptance or
        // reason, or Ok false, leaves it queued for another try.
        if (answer is { Ok: true, Accepted: true }) _outbox.MarkHanded(message.Uuid);
        else if (answer.Ok && answer.Reason is { } reason) _outbox.MarkFailed(message.Uuid, reason);
    }

    private async Task ApplyResultsAsync(CancellationToken ct)
    {
        var after = ReadCursor();
        var answer = await send(new PipeRequest { Op = "whatsapp-results", After = after }, ct).ConfigureAwait(false);
        // Without an Ok answer holding a results list, nothing is applied and the cursor stays
        // put.
        if (answer is not { Ok: true, WhatsAppResults: { } results }) return;

        foreach (var result in results)
        {
            // A result missing the fields its kind needs, or of an unknown kind, is skipped but
            // still counted when the cursor moves.
            switch (result.Kind)
            {
                case "state" when result.Id is { } id && result.State is { } state:
                    _outbox.ApplyResult(id, state, result.Detail, result.WaId, result.Tries, result.At);
                    break;
                case "receipt" when result.WaId is { } waId && result.Receipt is { } receipt:
                    _outbox.ApplyReceipt(waId, receipt, result.At);
                    break;
                case "stop" when result.Number is { } number:
                    _outbox.OptOut(number, result.Name, result.Text);
                    break;
                case "start" when result.Number is { } number:
                    _outbox.OptIn(number);
                    break;
            }
        }
        // The cursor only moves forward: with after 40 and Last 52 it saves 52; a Last of 40 or
        // less leaves the file unchanged.
        if (answer.Last > after) WriteCursor(answer.Last);
    }

    private long ReadCursor()
    {
        try
        {
            if (!File.Exists(bridgeFile)) return 0;
            using var json = JsonDocument.Parse(File.ReadAllText(bridgeFile));
            // A missing or non-integer "last" reads as 0, which asks for results from the start.
            return json.RootElement.TryGetProperty("last", out var last) && last.TryGetInt64(out var value) ? value : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return 0;
        }
    }

    private void WriteCursor(long last)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(bridgeFile)!);
            // Writing to a .tmp file and moving it over the old one replaces the cursor in one
            // step instead of rewriting it in place.
            var staging = bridgeFile + ".tmp";
            File.WriteAllText(staging, "{\"last\":" + last.ToString(CultureInfo.InvariantCulture) + "}");
            File.Move(staging, bridgeFile, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged; the old cursor stays on disk, so the next round asks
            // again from it.
            warn("WhatsApp relay: the results cursor could not be saved: " + e.Message);
        }
    }
}
