using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Sync;

/// <summary>
/// Reads what other counters of the organisation recorded (v2.md §10), in server
/// order, and applies it to this counter's ledger.
///
/// Progress is recorded after EVERY page: a pull that fails half way loses no event —
/// the next round continues from the cursor it persisted. Applying is idempotent
/// on top of that: the inbox records what arrived and what was done with it, and the
/// domain's own records refuse a recorded event a second time.
/// </summary>
public sealed class SyncPuller
{
    private readonly AgroDatabase _db;
    private readonly SyncApiClient _api;
    private readonly IDeviceCredentialStore _store;
    private readonly SyncOptions _options;
    private readonly ISyncEventApplier _applier;
    private readonly Backoff _backoff;

    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncPuller(
        AgroDatabase db,
        SyncApiClient api,
        IDeviceCredentialStore store,
        SyncOptions options,
        ISyncEventApplier? applier = null,
        Backoff? backoff = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Without an applier, events go to DeferringSyncEventApplier.Instance, so they are
        // recorded in the inbox by that applier's outcome.
        _applier = applier ?? DeferringSyncEventApplier.Instance;
        _backoff = backoff ?? Backoff.From(options);
    }

    public async Task<PullResult> PullAsync(CancellationToken ct = default)
    {
        // Only one round runs at a time; a second caller waits here instead of reading the same
        // cursor twice.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await PullCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<PullResult> PullCoreAsync(CancellationToken ct)
    {
        var (cursor, retryAt) = await _db.ReadAsync(s => (
            SyncState.GetLong(s, "sync.pull.cursor"),
            SyncState.GetTime(s, "sync.pull.next_attempt_at"))).ConfigureAwait(false);

        // A backoff deadline still in the future ends the round before any request. The cursor is
        // still reported so callers can show progress.
        if (retryAt is { } deadline && deadline > _db.Clock.Now)
            return new PullResult(PullOutcome.BackingOff, Cursor: cursor, RetryAt: deadline);

        int pages = 0, received = 0, recorded = 0, skipped = 0;

        // At most MaxPullPagesPerRound pages are read per round. Hitting the cap returns More
        // rather than UpToDate.
        while (pages < _options.MaxPullPagesPerRound)
        {
            ct.ThrowIfCancellationRequested();

            // The credential is loaded again for every page, so a credential cleared elsewhere
            // during a long round stops it at the next page.
            var credential = _store.Load();
            if (credential is null)
                return new PullResult(PullOutcome.NeedsEnrolment, pages, received, recorded, skipped, cursor);

            var request = new Dictionary<string, long> { ["cursor"] = cursor };
            // The limit is sent only when a page size is configured; otherwise the server picks
            // one.
            if (_options.PullPageSize is { } size) request["limit"] = size;

            var response = await _api.PostAsync(
                "sync/pull",
                JsonSerializer.SerializeToUtf8Bytes(request),
                credential.Token, ct).ConfigureAwait(false);

            if (!response.IsSuccess)
            {
                var error = response.Error!;

                // The credential was refused (v2.md §11). It is forgotten so the next round
                // enrols again, and this counter keeps selling in the meantime.
                if (response.Status == 401)
                {
                    _store.Clear();
                    await SyncState.WriteAsync(_db, s => SyncState.SetProblem(s, "sync.last_error", Problem(error))).ConfigureAwait(false);
                    return new PullResult(PullOutcome.NeedsEnrolment, pages, received, recorded, skipped, cursor, Problem: Problem(error));
                }

                if (response.Status == 403)
                {
                    // Only an invalid licence drops the credential; other 403 answers pause the
                    // counter but keep it enrolled.
                    if (error.Code == "device.licence_invalid")
                        _store.Clear();

                    // The pause lasts PausedRecheckInterval from now and is also written as the
                    // last error, so both show the same deadline.
                    var pause = Problem(error) with { Until = _db.Clock.Now + _options.PausedRecheckInterval };
                    await SyncState.WriteAsync(_db, s =>
                    {
                        SyncState.SetProblem(s, "sync.paused", pause);
                        SyncState.SetProblem(s, "sync.last_error", pause);
                    }).ConfigureAwait(false);
                    return new PullResult(PullOutcome.Paused, pages, received, recorded, skipped, cursor, pause.Until, pause);
                }

                // Any other failure, including server errors, counts one more attempt and waits
                // the longer of the backoff and the server's Retry-After.
                var delay = await _db.WriteAsync(s => RecordFailure(s, error, response.RetryAfter)).ConfigureAwait(false);
                return new PullResult(PullOutcome.BackingOff, pages, received, recorded, skipped, cursor, delay, Problem(error));
            }

            if (!TryParsePage(response.Body, out var page))
            {
                var error = new ApiError("network.unexpected_answer", "The pull answer of QuavaRix Cloud had an unexpected shape.");
                var delay = await _db.WriteAsync(s => RecordFailure(s, error, null)).ConfigureAwait(false);
                return new PullResult(PullOutcome.BackingOff, pages, received, recorded, skipped, cursor, delay, Problem(error));
            }

            // The cloud has not yet stored every change it knows of: read again shortly
            // rather than move past them.
            if (!page.Settled)
            {
                // The server's hint is held between 100 ms and 60 s, with 1 s when it gives none;
                // a hint of 5 ms waits 100 ms. Nothing is written, so the next round is not held
                // back by the backoff deadline.
                var wait = TimeSpan.FromMilliseconds(Math.Clamp(page.RetryAfterMs ?? 1000, 100, 60000));
                return new PullResult(
                    PullOutcome.NotSettled, pages, received, recorded, skipped, cursor,
                    _db.Clock.Now + wait,
                    new SyncProblem("sync.not_settled", "QuavaRix Cloud is still saving the newest changes; reading again shortly.", _db.Clock.Now));
            }

            received += page.Events.Count;

            foreach (var pulled in page.Events)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Each event gets its own write, so the events already applied stay recorded
                    // if a later one in the page throws.
                    var applied = await _db.WriteAsync(s => ApplyOne(s, pulled, credential.DeviceId)).ConfigureAwait(false);
                    if (applied is null) skipped++; else recorded++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One change the domain handler refused stops the round: the rest of
                    // the page stays where it is, and the same answer comes next time.
                    var error = new ApiError(
                        "sync.apply_failed",
                        $"A change from another counter ({pulled.Type}, {pulled.EventId}) could not be applied: {ex.Message}");
                    var delay = await _db.WriteAsync(s => RecordFailure(s, error, null)).ConfigureAwait(false);
                    return new PullResult(PullOutcome.ApplyFailed, pages, received, recorded, skipped, cursor, delay, Problem(error));
                }
            }

            // The cursor never moves backwards: a page whose cursor is lower than the persisted
            // one keeps the old value, so no page is read twice because of a stale answer.
            var next = Math.Max(cursor, page.Cursor);

            // Cursor, attempt count, backoff deadline and pause are written together after the
            // whole page is applied. A failure before this point leaves the old cursor, so the
            // same page comes back next round.
            await SyncState.WriteAsync(_db, s =>
            {
                SyncState.Set(s, "sync.pull.cursor", next);
                SyncState.Delete(s, "sync.pull.attempts");
                SyncState.Delete(s, "sync.pull.next_attempt_at");
                SyncState.SetTime(s, "sync.last_pull_at", s.Database.Clock.Now);
                SyncState.Delete(s, "sync.paused");
            }).ConfigureAwait(false);

            cursor = next;
            pages++;

            if (!page.More)
                return new PullResult(PullOutcome.UpToDate, pages, received, recorded, skipped, cursor);
        }

        return new PullResult(PullOutcome.More, pages, received, recorded, skipped, cursor);
    }

    /// <summary>
    /// Applies one pulled event and records it in the inbox. Returns null when this
    /// counter already saw it (the server delivers at least once) or it is its own — the
    /// cloud relays this counter's own events back because one relay serves a whole
    /// organisation; the domain refuses what is already there (v2.md §10).
    /// </summary>
    private string? ApplyOne(DbSession s, PulledEvent pulled, string ownDeviceId)
    {
        // A change that failed before is retried: the failure was never written (the
        // write rolled back), so the next round is the first and the only record. A
        // DEFERRED one is retried too — its dependency may have arrived since, and the
        // next decision is simply made again.
        var recorded = s.Scalar("SELECT outcome FROM v2_sync_inbox WHERE event_id = @eventId",
            new { eventId = pulled.EventId }) as string;

        // Only a Deferred inbox row lets the event through again; Applied, Ignored and "own" rows
        // make the repeat a skip, counted in Skipped rather than Recorded.
        if (recorded is not null && recorded != Outcome(ApplyOutcome.Deferred))
            return null;

        // An event counts as this counter's own when its device id matches, ignoring case, or when
        // its id is still in the outbox. Own events are marked "own" and never reach the applier.
        var outcome = string.Equals(pulled.DeviceId, ownDeviceId, StringComparison.OrdinalIgnoreCase)
            || s.Scalar("SELECT 1 FROM v2_sync_outbox WHERE event_id = @eventId", new { eventId = pulled.EventId }) is not null
            ? "own"
            : Outcome(_applier.Apply(s, pulled));

        s.Execute(
            """
            INSERT INTO v2_sync_inbox (event_id, origin_device, applied_at, outcome)
                 VALUES (@eventId, @origin, @at, @outcome)
            ON CONFLICT(event_id) DO UPDATE SET origin_device = excluded.origin_device,
                                                applied_at    = excluded.applied_at,
                                                outcome       = excluded.outcome
            """,
            new
            {
                eventId = pulled.EventId,
                origin = pulled.DeviceId,
                at = LegacyDates.ToIso(s.Database.Clock.LocalNow),
                outcome,
            });

        // "own" is stored in the inbox so the event is skipped next time, but the caller sees null
        // and counts it as skipped, not recorded.
        return outcome == "own" ? null : outcome;
    }

    internal static string Outcome(ApplyOutcome outcome) => outcome switch
    {
        ApplyOutcome.Applied => "applied",
        ApplyOutcome.Ignored => "ignored",
        _ => "deferred",
    };

    private DateTimeOffset RecordFailure(DbSession s, ApiError error, TimeSpan? retryAfter)
    {
        var now = s.Database.Clock.Now;
        // Attempts grow by one per failed round and are cleared only after a fully applied page,
        // so the delay keeps growing across rounds until a page succeeds.
        var attempts = (int)SyncState.GetLong(s, "sync.pull.attempts") + 1;
        var delay = _backoff.Delay(attempts);
        // A Retry-After hint can only lengthen the wait, never shorten the backoff.
        if (retryAfter is { } hint && hint > delay) delay = hint;

        var until = now + delay;

        SyncState.Set(s, "sync.pull.attempts", (long)attempts);
        SyncState.SetTime(s, "sync.pull.next_attempt_at", until);
        SyncState.SetProblem(s, "sync.last_error", new SyncProblem(error.Code, error.Message, now, until));

        return until;
    }

    private SyncProblem Problem(ApiError error) =>
        new(error.Code, error.Message, _db.Clock.Now);

    private static bool TryParsePage(JsonElement body, out Page page)
    {
        page = new Page(Array.Empty<PulledEvent>(), 0, false, false, null);
        try
        {
            if (!body.TryGetProperty("events", out var raw) || raw.ValueKind != JsonValueKind.Array)
                return false;
            if (!body.TryGetProperty("cursor", out var cursorEl) || !cursorEl.TryGetInt64(out var cursor))
                return false;

            // Absent means SETTLED: a cloud that never says "not settled" is one that never
            // is, and old test doubles (and an old cloud) stay acceptable.
            var settled = !(body.TryGetProperty("settled", out var set) && set.ValueKind == JsonValueKind.False);
            // "more" must be exactly true to go on; a missing or non-boolean value ends the round
            // as up to date.
            var more = body.TryGetProperty("more", out var moreEl) && moreEl.ValueKind == JsonValueKind.True;
            // A retry hint that is missing or not a 32-bit integer is left null, and the caller
            // then waits 1 s.
            int? retry = body.TryGetProperty("retry_after_ms", out var hint) && hint.ValueKind == JsonValueKind.Number && hint.TryGetInt32(out var ms) ? ms : (int?)null;

            var events = new List<PulledEvent>(raw.GetArrayLength());
            foreach (var el in raw.EnumerateArray())
            {
                events.Add(new PulledEvent(
                    ServerSeq: el.GetProperty("server_seq").GetInt64(),
                    EventId: (el.GetProperty("event_id").GetString() ?? throw new FormatException("event_id")).ToLowerInvariant(),
                    DeviceId: el.GetProperty("device_id").GetString() ?? string.Empty,
                    Seq: el.GetProperty("seq").GetInt64(),
                    Type: el.GetProperty("type").GetString() ?? string.Empty,
                    AggregateType: el.GetProperty("aggregate_type").GetString() ?? string.Empty,
                    AggregateUuid: el.GetProperty("aggregate_uuid").GetString() ?? string.Empty,
                    OccurredAt: el.GetProperty("occurred_at").GetString() ?? string.Empty,
                    OccurredAtUtc: el.GetProperty("occurred_at_utc").GetString() ?? string.Empty,
                    SchemaVersion: el.GetProperty("schema_version").GetInt32(),
                    PayloadJson: el.GetProperty("payload").GetRawText()));
            }

            page = new Page(events, cursor, more, settled, retry);
            return true;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    private sealed record Page(IReadOnlyList<PulledEvent> Events, long Cursor, bool More, bool Settled, int? RetryAfterMs);
}
