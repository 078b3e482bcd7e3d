/*
 * Sends rows of the v2_sync_outbox table to the cloud's sync/push endpoint in device-sequence
 * order, one batch per loop pass, up to a per-round limit. PushAsync lets one caller in at a time.
 * PushCoreAsync loads the credential and asks Prepare, inside a database write, for the persisted
 * in-flight batch or a new one. It posts the batch's bytes and maps the answer onto the database
 * through Acknowledge, Rewind, Shrink, DiscardInflight, RejectLocally, Pause or RecordFailure.
 * State shared between rounds lives in v2_sync_state keys: the in-flight batch record, the last
 * device seq the cloud confirmed, and seq-map ranges linking device seqs to outbox rows. The size
 * caps and the confirmed device last only as long as this instance.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Mirror;

namespace QuavaRix.Sync;

/// <summary>
/// v2_sync_outbox → cloud. Builds canonical batches, sends them in device_seq
/// order, and handles every answer the cloud can give.
///
/// A persisted in-flight batch is resent with the *same* bytes on every retry;
/// batches are split on 413, rejected events are recorded with their
/// device_seq, and the seq-map retention window lets a seq gap
/// un-acknowledge events the cloud lost.
/// </summary>
public sealed class SyncPusher
{
    /// <summary>
    /// A SQL IN-list fragment for rows not yet sent; RecordFailure and DiscardInflight use it so
    /// that acknowledged or rejected rows keep their state.
    /// </summary>
    private const string Pending = "'pending', 'retry'";

    private readonly AgroDatabase _db;
    private readonly SyncApiClient _api;
    private readonly IDeviceCredentialStore _store;
    private readonly SyncOptions _options;
    /// <summary>
    /// Turns an attempt count into a wait; the constructor builds one from the options when none is
    /// given.
    /// </summary>
    private readonly Backoff _backoff;

    // The device the cloud has answered for; until then a batch carries one event.
    private string? _confirmedDevice;

    // Lowered for the rest of this process when the cloud refuses a batch;
    // never raised.
    private int? _eventCap;
    /// <summary>
    /// Only Shrink sets the two caps, and Prepare uses them as extra ceilings under the configured
    /// maxima.
    /// </summary>
    private int? _byteCap;

    // One push at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncPusher(AgroDatabase db, SyncApiClient api, IDeviceCredentialStore store,
        SyncOptions options, Backoff? backoff = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _backoff = backoff ?? Backoff.From(options);
    }

    public async Task<PushResult> PushAsync(CancellationToken ct = default)
    {
        // The wait sits outside the try, so a wait cancelled before it gets the gate never
        // releases it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await PushCoreAsync(ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<PushResult> PushCoreAsync(CancellationToken ct)
    {
        // rewinds and reshapes bound the retries that continue without sending anything, so a
        // cloud that keeps giving the same answer cannot spin this loop. rejected counts only
        // events the cloud refused, not rows rejected locally.
        int batches = 0, acked = 0, rejected = 0, rewinds = 0, reshapes = 0;

        // Only successful batches count toward this limit; rewinds and reshapes have their own
        // bounds below.
        while (batches < _options.MaxPushBatchesPerRound)
        {
            ct.ThrowIfCancellationRequested();

            // The credential is reloaded on every pass because the 401, device-mismatch and
            // licence paths clear it.
            var credential = _store.Load();
            if (credential is null)
                return new PushResult(PushOutcome.NeedsEnrolment, batches, acked, rejected);

            // Unconfirmed means Prepare builds a one-event batch.
            bool confirmed = string.Equals(_confirmedDevice, credential.DeviceId, StringComparison.OrdinalIgnoreCase);
            // Prepare runs inside a write, so choosing rows, tagging them with the batch id and
            // persisting the in-flight record happen together.
            var prepared = await _db.WriteAsync(s => Prepare(s, credential.DeviceId, confirmed)).ConfigureAwait(false);
            var batch = prepared.Batch;
            // A null batch with a time means the oldest row is still backing off. Otherwise the
            // outbox has nothing to send: Idle when this call sent nothing, Drained when it did.
            if (batch is null)
                return prepared.RetryAt is { } retryAt
                    ? new PushResult(PushOutcome.BackingOff, batches, acked, rejected, retryAt)
                    : new PushResult(batches == 0 ? PushOutcome.Idle : PushOutcome.Drained, batches, acked, rejected);

            // The request runs outside any database write; Acknowledge checks again whether the
            // batch is still in flight.
            var response = await _api.PostAsync("sync/push", batch.Body, credential.Token, ct).ConfigureAwait(false);

            if (response.IsSuccess)
            {
                var parsed = await _db.WriteAsync(s => Acknowledge(s, batch, response.Body, response.Replayed)).ConfigureAwait(false);
                // Null means the answer's shape or echoed batch_id did not fit the batch, so the
                // batch is backed off like a transport failure and kept for resending.
                if (parsed is null)
                {
                    var problem = new ApiError("network.unexpected_answer", "The push answer did not match the batch that was sent.");
                    var until = await _db.WriteAsync(s => RecordFailure(s, batch, problem, null)).ConfigureAwait(false);
                    return new PushResult(PushOutcome.BackingOff, batches, acked, rejected, until, ToProblem(problem));
                }
                // Only an answer not flagged as replayed confirms the device and lifts Prepare's
                // one-event limit.
                if (!response.Replayed) _confirmedDevice = credential.DeviceId;
                batches++; acked += parsed.Value.acked; rejected += parsed.Value.rejected;
                continue;
            }

            var error = response.Error;

            if (response.Status == 409 && error.Code == "sync.seq_gap")
            {
                // A missing or non-positive expected_seq skips the rewind, and the answer falls
                // through to the later checks and finally to RecordFailure.
                long? expected = error.DetailLong("expected_seq");
                if (expected.HasValue && expected.Value >= 1)
                {
                    // After three rewinds in one call the current batch is backed off instead of
                    // realigning again.
                    if (++rewinds > 3)
                    {
                        var until = await _db.WriteAsync(s => RecordFailure(s, batch, error, null)).ConfigureAwait(false);
                        return new PushResult(PushOutcome.BackingOff, batches, acked, rejected, until, ToProblem(error));
                    }
                    // Rewind drops the in-flight batch and sets last_seq to expected_seq - 1, so
                    // the next Prepare numbers events from the cloud's position.
                    await SyncState.WriteAsync(_db, s => Rewind(s, expected.Value)).ConfigureAwait(false);
                    // The cloud answered for this device, so later batches may carry more than one
                    // event.
                    _confirmedDevice = credential.DeviceId;
                    continue;
                }
            }

            if (response.Status == 401 || error.Code == "sync.device_mismatch")
            {
                // The in-flight record stays. If the device is enrolled again under a different
                // id, Prepare finds no matching rows and discards it.
                _store.Clear();
                await SyncState.WriteAsync(_db, s => SyncState.SetProblem(s, "sync.last_error", ToProblem(error))).ConfigureAwait(false);
                return new PushResult(PushOutcome.NeedsEnrolment, batches, acked, rejected, null, ToProblem(error));
            }

            if (response.Status == 403)
            {
                // Only this 403 code drops the credential; any other 403 just pauses with a
                // recheck time.
                if (error.Code == "device.licence_invalid") _store.Clear();
                var problem = await _db.WriteAsync(s => Pause(s, error)).ConfigureAwait(false);
                return new PushResult(PushOutcome.Paused, batches, acked, rejected, problem.Until, problem);
            }

            // && short-circuits, so reshapes grows only when the status or code matches. The 413
            // and 422 paths share one budget of eight reshapes per call.
            if ((response.Status == 413 || error.Code == "sync.batch_too_large") && ++reshapes <= 8)
            {
                // Shrink lowers the caps, or rejects a lone event, and discards the in-flight
                // batch so the next pass builds a smaller one.
                await SyncState.WriteAsync(_db, s => Shrink(s, batch)).ConfigureAwait(false);
                continue;
            }

            if (response.Status == 422 && ++reshapes <= 8)
            {
                if (error.Code == "sync.batch_id_reused")
                {
                    // The rows keep their status and lose their batch id, so the next pass sends
                    // them under a freshly minted batch id.
                    await SyncState.WriteAsync(_db, s => DiscardInflight(s)).ConfigureAwait(false);
                    continue;
                }
                // For a field such as "events.3.payload" the index is 3, which names the fourth
                // outbox row of the batch. An index at or past the batch size falls through to
                // RecordFailure.
                if (error.Code == "validation.failed" && EventIndex(error.Field) is int bad && bad < batch.OutboxSeqs.Count)
                {
                    await SyncState.WriteAsync(_db, s =>
                    {
                        // Only the named row is rejected; the others go back to the queue and are
                        // rebatched at once.
                        RejectLocally(s, batch.OutboxSeqs[bad], "client.envelope_invalid", error.Message);
                        DiscardInflight(s);
                    }).ConfigureAwait(false);
                    continue;
                }
            }

            // Every other answer, including a 422 once the reshape budget is spent, backs off the
            // whole batch. A longer Retry-After from the server overrides the computed delay.
            var retryUntil = await _db.WriteAsync(s => RecordFailure(s, batch, error, response.RetryAfter)).ConfigureAwait(false);
            return new PushResult(PushOutcome.BackingOff, batches, acked, rejected, retryUntil, ToProblem(error));
        }
        // The per-round batch limit was reached, so more rows may still be waiting.
        return new PushResult(PushOutcome.More, batches, acked, rejected);
    }

    // ---- batch building ------------------------------------------------

    /// <summary>
    /// Decides what to send this round, atomically with its bookkeeping. A
    /// persisted in-flight batch always wins, because its events carry claims
    /// the cloud may already hold and must be byte-identical on every retry.
    /// </summary>
    private Prepared Prepare(DbSession s, string deviceId, bool confirmed)
    {
        var now = s.Database.Clock.Now;
        // LoadInflight deletes a record it cannot parse and returns null, which leads to a fresh
        // batch.
        var inflight = LoadInflight(s);

        if (inflight is not null)
        {
            // A record written for another device yields no rows, so the count check below
            // discards it.
            var rows = inflight.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase)
                ? LoadRows(s, inflight.Outbox)
                : new List<OutboxRow>();
            // References to vanished or acknowledged rows are a crash
            // artefact: such a batch is dropped and built anew.
            if (rows.Count != inflight.Outbox.Length ||
                !rows.All(r => r.Status is "pending" or "retry") ||
                rows.Any(r => r.BatchId != inflight.BatchId))
            {
                // After discarding, control falls through and a new batch is built in the same
                // write.
                DiscardInflight(s);
            }
            else
            {
                // RecordFailure sets the same next_attempt_at on every row of the batch, so the
                // first row stands for all of them.
                if (rows[0].NextAttemptAt is { } held && held > now)
                    return new Prepared(null, held);

                // LoadRows keeps the record's row order, and each seq is FirstSeq plus the row's
                // position. With the same batch id and device, the body matches the bytes sent
                // before as long as the rows' contents are unchanged.
                var events = rows.Select((r, i) => SerializeEvent(r, inflight.FirstSeq + i)).ToList();
                return new Prepared(new Batch(
                    inflight.BatchId, inflight.DeviceId, inflight.FirstSeq,
                    inflight.Outbox, rows.Select(r => r.EventId).ToList(),
                    Assemble(inflight.DeviceId, inflight.BatchId, events)), null);
            }
        }

        // The loop repeats only when every candidate was rejected locally. Each such pass rejects
        // at least one row, so it ends.
        while (true)
        {
            // For example, MaxBatchEvents 200 with an event cap of 50 gives 50; an unconfirmed
            // device always gets 1.
            int limit = confirmed
                ? Math.Max(1, Math.Min(_options.MaxBatchEvents, _eventCap ?? int.MaxValue))
                : 1; // the first contact is solitary: a wrong answer then wastes one event, not a batch the device must retain
            int byteBudget = Math.Min(_options.MaxBatchBytes, _byteCap ?? int.MaxValue);

            // The oldest unsent rows by seq, capped at the event limit; rows already rejected or
            // acked are never selected.
            var candidates = s.Query(
                @"SELECT seq, event_id, event_type, aggregate_type, aggregate_uuid, payload, schema_version, occurred_at, occurred_at_utc,
       attempts, next_attempt_at, status, batch_id
FROM v2_sync_outbox WHERE status IN ('pending', 'retry') ORDER BY seq LIMIT @limit",
                new { limit }).Select(ToRow).ToList();
            if (candidates.Count == 0) return new Prepared(null, null);
            // A backing-off oldest row holds back everything behind it, which keeps events in
            // order.
            if (candidates[0].NextAttemptAt is { } due && due > now)
                return new Prepared(null, due);

            string batchId = Ids.New(now);
            // Device seqs continue from the last one the cloud confirmed: last_seq 41 makes this
            // batch start at 42.
            long first = SyncState.GetLong(s, "sync.push.last_seq", 0L) + 1;
            // The envelope with no events is the header plus "]}", which every batch pays once.
            int overhead = Assemble(deviceId, batchId, Array.Empty<byte[]>()).Length;

            var chosen = new List<OutboxRow>();
            var serialized = new List<byte[]>();
            long total = overhead;
            int skipped = 0;

            foreach (var row in candidates)
            {
                // Such a payload could not be written as a raw JSON value in the event, so it is
                // rejected for good and does not take a device seq.
                if (!IsJson(row.Payload))
                {
                    RejectLocally(s, row.Seq, "client.payload_invalid", "The event payload in the outbox is not valid JSON.");
                    skipped++;
                    continue;
                }
                // Skipped rows do not advance the seq. If the first candidate is rejected, the
                // next row still gets seq first.
                byte[] body = SerializeEvent(row, first + chosen.Count);
                // This test uses the configured maximum rather than the shrunk budget: an event
                // that cannot fit even alone in an empty envelope can never be sent.
                if (overhead + body.Length > _options.MaxBatchBytes)
                {
                    RejectLocally(s, row.Seq, "client.event_too_large",
                        $"This event is {body.Length:N0} bytes; a push may carry at most {_options.MaxBatchBytes:N0} bytes, " +
                        "so it cannot be sent.");
                    skipped++;
                    continue;
                }
                int extra = chosen.Count == 0 ? 0 : 1; // the ',' joining the events
                // The first event is always admitted, even over a shrunk budget. For example, with
                // a budget of 1000, an overhead of 60 and events of 400 bytes, totals go 460, then
                // 861, and the third would reach 1262, so the batch stops at two.
                if (chosen.Count > 0 && total + extra + body.Length > byteBudget) break;
                chosen.Add(row);
                serialized.Add(body);
                total += extra + body.Length;
            }
            if (chosen.Count == 0)
            {
                if (skipped > 0) continue;
                return new Prepared(null, null);
            }

            long[] outboxSeqs = chosen.Select(r => r.Seq).ToArray();
            // The record and the batch_id tags are written in the same transaction as the
            // selection. If the process stops after sending, the next round rebuilds this exact
            // batch.
            SyncState.Set(s, "sync.push.inflight", JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["batch_id"] = batchId, ["device_id"] = deviceId, ["first_seq"] = first,
                ["outbox"] = outboxSeqs, ["created_at"] = SyncState.Utc(now),
            }));
            s.Execute("UPDATE v2_sync_outbox SET batch_id = @batchId WHERE seq IN @outbox",
                new { batchId, outbox = outboxSeqs });

            return new Prepared(new Batch(batchId, deviceId, first, outboxSeqs,
                chosen.Select(r => r.EventId).ToList(), Assemble(deviceId, batchId, serialized)), null);
        }
    }

    /// <summary>
    /// Any missing property, wrong JSON type or bad JSON deletes the record and returns null, so a
    /// damaged record causes a rebuild instead of an exception every round.
    /// </summary>
    private static Inflight? LoadInflight(DbSession s)
    {
        string? raw = SyncState.Get(s, "sync.push.inflight");
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            var root = JsonDocument.Parse(raw).RootElement;
            return new Inflight(
                root.GetProperty("batch_id").GetString(),
                root.GetProperty("device_id").GetString(),
                root.GetProperty("first_seq").GetInt64(),
                root.GetProperty("outbox").EnumerateArray().Select(e => e.GetInt64()).ToArray(),
                root.TryGetProperty("created_at", out var c) ? c.GetString() : null);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            SyncState.Delete(s, "sync.push.inflight");
            return null;
        }
    }

    private static List<OutboxRow> LoadRows(DbSession s, long[] seqs)
    {
        var bySeq = s.Query(
            @"SELECT seq, event_id, event_type, aggregate_type, aggregate_uuid, payload, schema_version, occurred_at, occurred_at_utc,
       attempts, next_attempt_at, status, batch_id
FROM v2_sync_outbox WHERE seq IN @seqs", new { seqs }).Select(ToRow).ToDictionary(r => r.Seq);
        // Missing seqs are dropped while order is kept, so a shorter list tells Prepare that rows
        // vanished.
        return seqs.Where(bySeq.ContainsKey).Select(q => bySeq[q]).ToList();
    }

    /// <summary>
    /// Missing columns default to seq 0, schema_version 1 and attempts 0.
    /// </summary>
    private static OutboxRow ToRow(DbRow r) => new(
        r.Long("seq", 0), r.TextOrEmpty("event_id"), r.TextOrEmpty("event_type"),
        r.TextOrEmpty("aggregate_type"), r.TextOrEmpty("aggregate_uuid"),
        r.TextOrEmpty("payload"), r.Int("schema_version", 1),
        r.TextOrEmpty("occurred_at"), r.TextOrEmpty("occurred_at_utc"),
        r.Int("attempts", 0), SyncState.ParseTime(r.Text("next_attempt_at")),
        r.TextOrEmpty("status"), r.Text("batch_id"));

    private static bool IsJson(string text)
    {
        // The parsed document is disposed at once; only success or failure matters.
        try { using var _ = JsonDocument.Parse(text); return true; }
        catch (JsonException) { return false; }
    }

    private static byte[] SerializeEvent(OutboxRow row, long seq)
    {
        // The same Outbox guard applied when rows are written.
        string payload = Outbox.WithoutNul(row.Payload);
        // The capacity is an estimate; the buffer grows as needed.
        var buffer = new ArrayBufferWriter<byte>(payload.Length + 400);
        using (var w = new Utf8JsonWriter(buffer))
        {
            // The fixed property order makes the same row and seq always produce the same bytes.
            w.WriteStartObject();
            w.WriteString("event_id", row.EventId);
            w.WriteNumber("seq", seq);
            w.WriteString("type", row.Type);
            w.WriteString("aggregate_type", row.AggregateType);
            w.WriteString("aggregate_uuid", row.AggregateUuid);
            w.WriteString("occurred_at", row.OccurredAt);
            w.WriteString("occurred_at_utc", row.OccurredAtUtc);
            w.WriteNumber("schema_version", row.SchemaVersion);
            w.WritePropertyName("payload");
            w.WriteRawValue(payload); // already serialiser-stable
            w.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>The envelope, assembled from already-serialised events so the
    /// bytes are identical no matter when a batch is sent.</summary>
    private static byte[] Assemble(string deviceId, string batchId, IReadOnlyList<byte[]> events)
    {
        // The device and batch ids pass through JsonSerializer.Serialize, so they come out as
        // escaped JSON strings.
        byte[] header = Encoding.UTF8.GetBytes(
            "{\"device_id\":" + JsonSerializer.Serialize(deviceId) +
            ",\"batch_id\":" + JsonSerializer.Serialize(batchId) + ",\"events\":[");
        byte[] footer = Encoding.UTF8.GetBytes("]}");

        // Two events of 100 and 150 bytes give header + 2 + 250 + 1 comma. With no events the
        // result is header + footer, which is the overhead Prepare measures.
        int length = header.Length + footer.Length + events.Sum(e => e.Length) + Math.Max(0, events.Count - 1);
        var result = new byte[length];
        header.CopyTo(result, 0);
        int offset = header.Length;
        for (int i = 0; i < events.Count; i++)
        {
            if (i > 0) result[offset++] = (byte)',';
            events[i].CopyTo(result, offset);
            offset += events[i].Length;
        }
        footer.CopyTo(result, offset);
        return result;
    }

    // ---- answers -------------------------------------------------------

    private (int acked, int rejected)? Acknowledge(DbSession s, Batch batch, JsonElement body, bool replayed)
    {
        // An answer must be an object with a results array and an integer last_seq. A batch_id, if
        // echoed, must match this batch ignoring case; otherwise null is returned.
        if (body.ValueKind != JsonValueKind.Object ||
            !body.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array ||
            !body.TryGetProperty("last_seq", out var last) || !last.TryGetInt64(out long lastSeq) ||
            (body.TryGetProperty("batch_id", out var echoed) && !string.Equals(echoed.GetString(), batch.BatchId, StringComparison.OrdinalIgnoreCase)))
            return null;

        // The async request ran without the writer lock, so a round that
        // holds it may already have discarded this batch and its seq-map
        // entry. Applying the answer anyway would leave event_ids referenced
        // by no map entry: an acknowledged event the next rewind can never
        // find again.
        if (LoadInflight(s)?.BatchId != batch.BatchId) return (0, 0);

        // Results are matched by event_id ignoring case; if an id repeats, the last result wins.
        var byId = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in results.EnumerateArray())
            if (r.TryGetProperty("event_id", out var id) && id.GetString() is { } key) byId[key] = r;

        string at = SyncState.Utc(s.Database.Clock.Now);
        var consumed = new List<(long deviceSeq, long outboxSeq)>();
        int acked = 0, rejected = 0;

        for (int i = 0; i < batch.OutboxSeqs.Count; i++)
        {
            long outboxSeq = batch.OutboxSeqs[i];
            long deviceSeq = batch.FirstSeq + i;

            // A row with no result loses its batch id but keeps its status, so it is sent again
            // later under a new device seq. It stays out of the seq-map.
            if (!byId.TryGetValue(batch.EventIds[i], out var result))
            {
                s.Execute("UPDATE v2_sync_outbox SET batch_id = NULL, last_error = @error WHERE seq = @outboxSeq",
                    new { outboxSeq, error = ErrorJson("client.result_missing", "The cloud answered without a result for this event.", null, at, "client") });
                continue;
            }
            string? status = result.TryGetProperty("status", out var st) ? st.GetString() : null;
            string? code = result.TryGetProperty("code", out var co) ? co.GetString() : null;
            string? reason = result.TryGetProperty("reason", out var re) ? re.GetString() : null;

            switch (status)
            {
                case "applied":
                case "duplicate":
                    s.Execute("UPDATE v2_sync_outbox SET status = 'acked', acked_at = @now, last_error = NULL, next_attempt_at = NULL WHERE seq = @outboxSeq",
                        new { outboxSeq, now = at });
                    consumed.Add((deviceSeq, outboxSeq));
                    acked++;
                    break;

                // The cloud already holds this device seq for something else. The row returns to
                // the queue without an error and is renumbered in a later batch.
                case "rejected" when code == "sync.seq_already_used":
                    s.Execute("UPDATE v2_sync_outbox SET batch_id = NULL, next_attempt_at = NULL WHERE seq = @outboxSeq", new { outboxSeq });
                    break;

                case "rejected":
                case "conflict":
                    // The status stored is the cloud's own word, rejected or conflict. Such rows
                    // are kept in the seq-map because they used a device seq.
                    s.Execute("UPDATE v2_sync_outbox SET status = @status, last_error = @error, next_attempt_at = NULL WHERE seq = @outboxSeq",
                        new { outboxSeq, status, error = ErrorJson(code ?? "event.rejected", reason ?? "The cloud refused this event.", deviceSeq, at, "cloud") });
                    consumed.Add((deviceSeq, outboxSeq));
                    rejected++;
                    break;

                default:
                    // An unknown status is rejected for good, with source client, and still counts
                    // as a used device seq.
                    s.Execute("UPDATE v2_sync_outbox SET status = 'rejected', last_error = @error, next_attempt_at = NULL WHERE seq = @outboxSeq",
                        new { outboxSeq, error = ErrorJson("client.result_unknown", $"The cloud answered '{status}' for this event.", deviceSeq, at, "client") });
                    consumed.Add((deviceSeq, outboxSeq));
                    rejected++;
                    break;
            }
        }

        // last_seq comes from the cloud's answer, not from batch.LastSeq.
        SyncState.Set(s, "sync.push.last_seq", lastSeq);
        SaveSeqMap(s, consumed);
        SyncState.Delete(s, "sync.push.inflight");
        SyncState.SetTime(s, "sync.last_push_at", s.Database.Clock.Now);
        // A successful push ends any pause that Pause recorded.
        SyncState.Delete(s, "sync.paused");

        // Only an answer not flagged as replayed is allowed to ask for a mirror snapshot.
        if (!replayed) NoteMirror(s, body);
        return (acked, rejected);
    }

    private static void NoteMirror(DbSession s, JsonElement body)
    {
        // A snapshot is requested only when the cloud sends snapshot_required true and no snapshot
        // is stored locally.
        if (body.TryGetProperty("mirror", out var info) &&
            info.ValueKind == JsonValueKind.Object &&
            info.TryGetProperty("snapshot_required", out var required) &&
            required.ValueKind == JsonValueKind.True &&
            MirrorSnapshots.Load(s) is null)
            MirrorState.RequireSnapshot(s, "cloud_asked");
    }

    /// <summary>
    /// Realigns after the cloud lost events. Rows now known to be lost return
    /// to pending and are sent again; rows whose identity the cloud still
    /// holds stay acknowledged. The device_seq of each row comes from the
    /// seq-map.
    /// </summary>
    private void Rewind(DbSession s, long expectedSeq)
    {
        // The in-flight batch is numbered from the old last_seq, so it has to go first.
        DiscardInflight(s);
        long mine = SyncState.GetLong(s, "sync.push.last_seq", 0L);
        // For example, with expected_seq 101 the cloud holds up to 100; if last_seq is 120, then
        // 20 seqs were lost.
        long cloud = expectedSeq - 1;

        // When the cloud is at or past the local count, nothing is re-queued and only last_seq is
        // adopted.
        if (cloud < mine)
        {
            var resend = new List<long>();
            foreach (var (key, ranges) in LoadSeqMaps(s))
            {
                var kept = new List<long[]>();
                foreach (var range in ranges)
                {
                    // A range [startSeq, rowSeq, n] maps device seqs startSeq..startSeq+n-1 to
                    // outbox rows rowSeq..rowSeq+n-1, since SaveSeqMap merges only runs contiguous
                    // in both.
                    long startSeq = range[0], rowSeq = range[1], n = range[2];
                    if (startSeq + n - 1 < expectedSeq) { kept.Add(range); continue; } // fully confirmed
                    // For example, range [95, 500, 10] with expected 101 keeps [95, 500, 6] and
                    // resends rows 506 to 509. A range starting at or after expected is resent
                    // whole.
                    long confirmed = Math.Max(0, expectedSeq - startSeq);
                    if (confirmed > 0) kept.Add([startSeq, rowSeq, confirmed]);
                    for (long j = confirmed; j < n; j++) resend.Add(rowSeq + j);       // lost: resend
                }
                SyncState.Set(s, key, kept.Count == 0 ? null : JsonSerializer.Serialize(kept));
            }

            int reset = 0;
            // Chunks of 500 keep each IN list bounded. Only rows now in a final state are reset,
            // and reset counts them.
            foreach (var chunk in resend.Chunk(500))
                reset += s.Execute(
                    "UPDATE v2_sync_outbox SET status = 'pending', acked_at = NULL, batch_id = NULL, " +
                    "last_error = NULL, next_attempt_at = NULL WHERE seq IN @chunk AND status IN ('acked', 'rejected', 'conflict')",
                    new { chunk });

            long unconfirmed = mine - cloud;
            // For example, 20 lost seqs with only 12 rows reset means 8 rows fell outside the
            // retained seq-map keys.
            if (reset < unconfirmed)
            {
                // Some lost events are older than the seq-map retains.
                SyncState.SetProblem(s, "sync.warning", new SyncProblem(
                    "sync.rewind_incomplete",
                    $"QuavaRix Cloud lost {unconfirmed:N0} events of this PC; {reset:N0} were sent again, the rest are older than this PC keeps track of. Data on this PC is complete.",
                    s.Database.Clock.Now));
            }
        }

        // Set in every case, so the next batch starts at expected_seq.
        SyncState.Set(s, "sync.push.last_seq", cloud);
    }

    private DateTimeOffset RecordFailure(DbSession s, Batch batch, ApiError error, TimeSpan? retryAfter)
    {
        var now = s.Database.Clock.Now;
        // attempts of the batch's first event drives the backoff of the whole
        // batch, so every event of it waits the same interval.
        int attempts = (int)ScalarLong(s, "SELECT attempts FROM v2_sync_outbox WHERE seq = @seq", new { seq = batch.OutboxSeqs[0] }) + 1;
        // Suppose the computed delay is 10 seconds and Retry-After is 30 seconds: the 30 seconds
        // wins.
        var delay = _backoff.Delay(attempts);
        if (retryAfter is { } advised && advised > delay) delay = advised;
        var next = now + delay;

        // The in-flight record is kept, so after next_attempt_at Prepare resends this same batch.
        // Only unsent rows of the batch are touched.
        s.Execute(
            "UPDATE v2_sync_outbox SET attempts = attempts + 1, status = 'retry', next_attempt_at = @next, last_error = @error " +
            $"WHERE batch_id = @batchId AND status IN ({Pending})",
            new { batchId = batch.BatchId, next = SyncState.Utc(next), error = ErrorJson(error.Code, error.Message, null, SyncState.Utc(now), "transport") });
        SyncState.SetProblem(s, "sync.last_error", new SyncProblem(error.Code, error.Message, now, next));
        return next;
    }

    private SyncProblem Pause(DbSession s, ApiError error)
    {
        var now = s.Database.Clock.Now;
        // The same problem is stored as the pause and as the last error, with a recheck time of
        // now + PausedRecheckInterval. A later successful Acknowledge deletes the pause.
        var problem = new SyncProblem(error.Code, error.Message, now, now + _options.PausedRecheckInterval);
        SyncState.SetProblem(s, "sync.paused", problem);
        SyncState.SetProblem(s, "sync.last_error", problem);
        return problem;
    }

    private void Shrink(DbSession s, Batch batch)
    {
        // A lone event refused as too large can never be sent, so it is rejected for good.
        if (batch.OutboxSeqs.Count == 1)
        {
            RejectLocally(s, batch.OutboxSeqs[0], "client.event_too_large", "QuavaRix Cloud refused this event as too large even on its own.");
        }
        else
        {
            // For example, a 40-event batch of 900 KB gives caps of 20 events and 450 KB. The byte
            // cap has a floor of 64 KiB, and both caps last for this instance's lifetime.
            _eventCap = Math.Max(1, batch.OutboxSeqs.Count / 2);
            _byteCap = Math.Max(64 * 1024, batch.Body.Length / 2);
        }
        DiscardInflight(s);
    }

    private static void DiscardInflight(DbSession s)
    {
        // With no record, rows are left untouched and only the key is deleted.
        var inflight = LoadInflight(s);
        if (inflight is not null)
            s.Execute($"UPDATE v2_sync_outbox SET batch_id = NULL WHERE batch_id = @batchId AND status IN ({Pending})",
                new { batchId = inflight.BatchId });
        SyncState.Delete(s, "sync.push.inflight");
    }

    /// <summary>
    /// A permanent local rejection: the row leaves the queue and its batch, and the error is marked
    /// with source client.
    /// </summary>
    private static void RejectLocally(DbSession s, long outboxSeq, string code, string message)
        => s.Execute(
            "UPDATE v2_sync_outbox SET status = 'rejected', batch_id = NULL, next_attempt_at = NULL, last_error = @error WHERE seq = @outboxSeq",
            new { outboxSeq, error = ErrorJson(code, message, null, SyncState.Utc(s.Database.Clock.Now), "client") });

    /// <summary>
    /// Clears the in-flight batch, last_seq and every seq-map key, so the next batch starts at
    /// device seq 1.
    /// </summary>
    internal static void ResetSequence(DbSession s)
    {
        DiscardInflight(s);
        SyncState.Delete(s, "sync.push.last_seq");
        s.Execute("DELETE FROM v2_sync_state WHERE key >= @from AND key < @to",
            new { from = "sync.push.seqmap.", to = "sync.push.seqmap.\uffff" });
    }

    // ---- seq-map -------------------------------------------------------

    private void SaveSeqMap(DbSession s, List<(long deviceSeq, long outboxSeq)> consumed)
    {
        // When nothing used a device seq, no key is written and no old key is pruned.
        if (consumed.Count == 0) return;
        var ranges = new List<long[]>();
        foreach (var (q, row) in consumed)
        {
            var last = ranges.Count > 0 ? ranges[^1] : null;
            // For example, (42,500), (43,501), (44,503) become [42,500,2] and [44,503,1], because
            // row 502 broke the run.
            if (last is not null && last[0] + last[2] == q && last[1] + last[2] == row) last[2]++;
            else ranges.Add([q, row, 1]);
        }
        // One key per batch, named by its first device seq.
        SyncState.Set(s, SeqMapKey(consumed[0].deviceSeq), JsonSerializer.Serialize(ranges));
        // Only the newest SeqMapRetention keys (at least one) are kept, which limits how far back
        // Rewind can re-queue rows.
        s.Execute(
            "DELETE FROM v2_sync_state WHERE key >= @from AND key < @to AND key NOT IN (" +
            "SELECT key FROM v2_sync_state WHERE key >= @from AND key < @to ORDER BY key DESC LIMIT @keep)",
            new { from = "sync.push.seqmap.", to = "sync.push.seqmap.\uffff", keep = Math.Max(1, _options.SeqMapRetention) });
    }

    private static IEnumerable<(string key, long[][] ranges)> LoadSeqMaps(DbSession s)
    {
        foreach (var row in s.Query("SELECT key, value FROM v2_sync_state WHERE key >= @from AND key < @to ORDER BY key",
                     new { from = "sync.push.seqmap.", to = "sync.push.seqmap.\uffff" }))
        {
            long[][]? ranges;
            // An unreadable value counts as no ranges, and entries that are not triples are
            // dropped, so Rewind can still clear that key.
            try { ranges = JsonSerializer.Deserialize<long[][]>(row.TextOrEmpty("value")); }
            catch (JsonException) { ranges = null; }
            yield return (row.TextOrEmpty("key"), (ranges ?? Array.Empty<long[]>()).Where(r => r.Length == 3).ToArray());
        }
    }

    /// <summary>
    /// D19 pads every non-negative long to 19 digits, so string order of keys matches numeric
    /// order: 42 becomes ...seqmap.0000000000000000042.
    /// </summary>
    private static string SeqMapKey(long firstDeviceSeq) => "sync.push.seqmap." + firstDeviceSeq.ToString("D19", CultureInfo.InvariantCulture);

    // ---- helpers -------------------------------------------------------

    private static long ScalarLong(DbSession s, string sql, object parameters)
        => s.Scalar(sql, parameters) is long n ? n : 0;

    private static int? EventIndex(string? field)
    {
        // "events.7.payload" and "events.7" both yield 7. NumberStyles.None rejects signs and
        // spaces, so no negative index comes back, and "events.x" yields null.
        if (field is null || !field.StartsWith("events.", StringComparison.Ordinal)) return null;
        string rest = field["events.".Length..];
        int dot = rest.IndexOf('.');
        return int.TryParse(dot < 0 ? rest : rest[..dot], NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : null;
    }

    /// <summary>
    /// The JSON stored in last_error. seq holds the device seq when one was used and is null
    /// otherwise; source is client, cloud or transport.
    /// </summary>
    internal static string ErrorJson(string code, string reason, long? deviceSeq, string at, string source) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["code"] = code, ["reason"] = reason, ["seq"] = deviceSeq, ["at"] = at, ["source"] = source,
        });

    /// <summary>
    /// Timestamped with the database clock, the same clock the write paths use.
    /// </summary>
    private SyncProblem ToProblem(ApiError error) => new(error.Code, error.Message, _db.Clock.Now);

    // ---- shapes --------------------------------------------------------

    internal sealed record Batch(
        string BatchId,
        string DeviceId,
        long FirstSeq,
        IReadOnlyList<long> OutboxSeqs,
        IReadOnlyList<string> EventIds,
        byte[] Body)
    {
        /// <summary>Highest device_seq the cloud must confirm as definitive.</summary>
        public long LastSeq => FirstSeq + OutboxSeqs.Count - 1;
    }

    /// <summary>
    /// Either a batch to send, or no batch with an optional time before which the oldest row must
    /// not be sent.
    /// </summary>
    private readonly record struct Prepared(Batch? Batch, DateTimeOffset? RetryAt);

    /// <summary>
    /// The parsed form of the sync.push.inflight record that Prepare writes and LoadInflight reads.
    /// </summary>
    private sealed record Inflight(
        string BatchId,
        string DeviceId,
        long FirstSeq,
        long[] Outbox,
        string? CreatedAt);

    /// <summary>
    /// One outbox row as the two SELECTs read it; status and batch_id drive the in-flight checks in
    /// Prepare.
    /// </summary>
    private sealed record OutboxRow(
        long Seq,
        string EventId,
        string Type,
        string AggregateType,
        string AggregateUuid,
        string Payload,
        int SchemaVersion,
        string OccurredAt,
        string OccurredAtUtc,
        int Attempts,
        DateTimeOffset? NextAttemptAt,
        string Status,
        string? BatchId);
}
