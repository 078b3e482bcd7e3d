using System.Text.Json;
using QuavaRix.Data;
using QuavaRix.Data.Replication;

namespace QuavaRix.Sync;

/// <summary>
/// The app's window on synchronisation: a live, cheap <see cref="SyncStatus"/> for the "Senkronize"
/// screen and the nav pill, plus a rejected-event list. It reads the outbox, the cursor and the
/// credential every <see cref="Refresh"/>, and synthesises the two states the store doesn't keep
/// (<c>running</c> while a round is in flight; <c>waiting_backoff</c> when the due event isn't yet).
/// <see cref="Changed"/> fires on the caller's thread after every refresh; subscribers marshal to
/// their own thread. <see cref="Refresh"/> never throws: a database glitch becomes a status naming it.
/// </summary>
public sealed class SyncCenter
{
    private readonly AgroDatabase _db;
    private readonly SyncOptions _options;
    private readonly IDeviceCredentialStore _store;
    private readonly int _rejectedLimit;

    private SyncStatus _current;
    private volatile bool _running;

    public SyncCenter(AgroDatabase db, SyncOptions options, IDeviceCredentialStore store, int rejectedLimit = 200)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A limit below one is raised to one, so the rejected page always asks for at least one
        // row.
        _rejectedLimit = Math.Max(1, rejectedLimit);
        // Until the first refresh the status reflects only the enabled flag; nothing has been read
        // from the store yet.
        _current = SyncStatus.Initial(options.Enabled);
    }

    /// <summary>The most recent status - cheap to read, never does I/O itself.</summary>
    public SyncStatus Current => Volatile.Read(ref _current);

    /// <summary>Fires after every <see cref="Refresh"/>, with the new status, on the caller's thread.</summary>
    public event EventHandler<SyncStatus>? Changed;

    /// <summary>
    /// Re-read the truth from the database and publish it. Drives off the database clock so tests
    /// pin every syncing-in-N / retrying-in-N value. Never throws.
    /// </summary>
    public SyncStatus Refresh()
    {
        SyncStatus status;
        try
        {
            status = _db.Read(Build);
        }
        catch (Exception ex)
        {
            // Keeps the last good status and layers the failure on top, so a read error never
            // blanks counts the screen already shows.
            status = Current with
            {
                LastError = new SyncProblem("sync.unexpected", "The sync status could not be read: " + ex.Message, SafeNow()),
                IsRunning = _running,
                AsOf = SafeNow(),
            };
        }
        // Publishes on both paths, so subscribers hear about a failed read as well as a good one.
        Publish(status);
        return status;
    }

    /// <summary>Refresh off the calling thread (for the UI).</summary>
    public Task<SyncStatus> RefreshAsync() => Task.Run(Refresh);

    /// <summary>The worker's hand on the "running" flag; publishes so the pill flips at once.</summary>
    internal void SetRunning(bool running)
    {
        _running = running;
        SyncStatus s = Current;
        // Turning on while enabled shows Syncing; turning off drops Syncing back to Active, and
        // any other phase is left as it was.
        Publish(s with { IsRunning = running, Phase = running && s.Enabled ? SyncPhase.Syncing : s.Phase == SyncPhase.Syncing ? SyncPhase.Idle : s.Phase });
    }

    /// <summary>The worker reporting the top-level failure a round hit (bad credential, unreachable...).</summary>
    internal void Record(SyncProblem problem, bool committed = false)
    {
        try
        {
            // Both keys are written in one write call, so a pausing failure records its error and
            // its pause together.
            _db.Write(s =>
            {
                SyncState.SetProblem(s, "sync.last_error", problem);
                if (committed) SyncState.SetProblem(s, "sync.paused", problem);
            });
        }
        catch (Exception)
        {
            // The worker's round already failed; this is best-effort bookkeeping.
        }
    }

    // ---------------------------------------------------------------- the read

    private SyncStatus Build(DbSession s)
    {
        DateTimeOffset now = s.Database.Clock.Now;
        // The credential is loaded inside the read, so pairing and unpairing show on the next
        // refresh without a restart.
        DeviceCredential? cred = _store.Load();

        // Two-way counts are read only when the mode is on and its issues table exists, so a store
        // without that table still builds a status.
        bool onTwoWay = TwoWayState.IsOn(s) && s.TableExists("v2_sync_issues");
        long pending = Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM v2_sync_outbox WHERE status IN ('pending', 'retry')") ?? 0L);
        // The row with the lowest seq supplies the push retry time; a later row that is due sooner
        // is not consulted.
        DbRow? oldest = s.QuerySingleOrDefault("SELECT occurred_at_utc, next_attempt_at FROM v2_sync_outbox WHERE status IN ('pending', 'retry') ORDER BY seq LIMIT 1");
        // The age uses the earliest occurrence across all pending rows, which need not be the
        // lowest-seq row.
        DateTimeOffset? oldestOccurred = SyncState.ParseTime(s.Scalar("SELECT MIN(occurred_at_utc) FROM v2_sync_outbox WHERE status IN ('pending', 'retry')") as string);
        long rejectedCount = Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM v2_sync_outbox WHERE status IN ('rejected', 'conflict')") ?? 0L);

        // The newest N, newest first, so "the latest rejections" is the top of the page.
        List<RejectedEvent> rejected = s.Query("SELECT seq, event_id, event_type, aggregate_type, aggregate_uuid, occurred_at, status, last_error\r\nFROM v2_sync_outbox WHERE status IN ('rejected', 'conflict') ORDER BY seq DESC LIMIT @limit", new { limit = _rejectedLimit }).Select(ToRejected).ToList();

        DateTimeOffset? lastPush = SyncState.GetTime(s, "sync.last_push_at");
        DateTimeOffset? lastPull = SyncState.GetTime(s, "sync.last_pull_at");
        // The later of push and pull wins; if only one is set, that one is used, and if neither is
        // set the result is null.
        DateTimeOffset? lastUp = lastPush is not null && lastPull is not null ? (lastPush > lastPull ? lastPush : lastPull) : lastPush ?? lastPull;

        SyncProblem? pausedUntil = SyncState.GetProblem(s, "sync.paused");
        // A pause whose end time has passed is treated as gone, even though the stored key is
        // still there.
        if (pausedUntil?.Until is { } until && until <= now)
            pausedUntil = null; // the pause has already run out

        DateTimeOffset? pushNext = oldest is null ? null : SyncState.ParseTime(oldest.Text("next_attempt_at"));
        DateTimeOffset? pullNext = SyncState.GetTime(s, "sync.pull.next_attempt_at");
        // Only retry times still in the future count; a time already past means work is due now,
        // so the phase is not Waiting. If neither is in the future, the result is null.
        DateTimeOffset? nextAt = new[] { pushNext, pullNext }.Where(d => d is not null && d > now).Min();

        SyncPhase phase;
        // The order sets precedence: disabled beats running, running beats paused, paused beats
        // unpaired, and a pending retry only matters once the device is paired.
        if (!_options.Enabled) phase = SyncPhase.Off;
        else if (_running) phase = SyncPhase.Syncing;
        else if (pausedUntil is not null) phase = SyncPhase.Paused;
        else if (cred is null) phase = SyncPhase.NotEnrolled;
        else if (nextAt is not null) phase = SyncPhase.Waiting;
        else phase = SyncPhase.Idle;

        return new SyncStatus(
            phase,
            Enabled: _options.Enabled,
            Enrolled: cred is not null,
            DeviceId: cred?.DeviceId ?? SyncState.Get(s, "sync.device_id"),
            TenantName: cred?.TenantName ?? SyncState.Get(s, "sync.tenant_name"),
            QueueLength: pending,
            OldestPendingAt: oldestOccurred,
            OldestPendingAge: oldestOccurred is null ? null : now - oldestOccurred.Value is { } age && age > TimeSpan.Zero ? age : TimeSpan.Zero,
            LastSuccessAt: lastUp,
            LastPushAt: lastPush,
            LastPullAt: lastPull,
            LastError: SyncState.GetProblem(s, "sync.last_error"),
            Paused: pausedUntil,
            Warning: SyncState.GetProblem(s, "sync.warning"),
            NextAttemptAt: nextAt,
            RejectedCount: rejectedCount,
            Rejected: rejected,
            PushedSeq: SyncState.GetLong(s, "sync.push.last_seq", 0L),
            PullCursor: SyncState.GetLong(s, "sync.pull.cursor", 0L),
            IsRunning: _running,
            AsOf: now,
            Snapshot: _options.Enabled ? MirrorSnapshots.Progress(s) : null,
            CloudCopyRefused: _options.Enabled ? null : SyncState.GetProblem(s, "sync.mirror.refused"),
            TwoWay: onTwoWay,
            OpenIssues: onTwoWay ? SyncIssues.OpenCount(s) : 0L,
            Unanswered: onTwoWay ? Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM v2_sync_changes WHERE matched_seq IS NULL") ?? 0L) : 0L);
    }

    private static RejectedEvent ToRejected(DbRow r)
    {
        // The settle message is structured: { "code": ..., "reason": ..., "source": "cloud", "seq": ..., "at": ... }.
        string code = "event.rejected";
        string reason = string.Empty;
        string source = "cloud";
        long? seq = null;
        DateTimeOffset? at = null;
        string? raw = r.Text("last_error");
        if (!string.IsNullOrEmpty(raw))
        {
            try
            {
                JsonElement json = JsonDocument.Parse(raw).RootElement;
                // Each field falls back separately, so a message with only some keys still fills
                // the rest from the defaults.
                code = json.TryGetProperty("code", out JsonElement c) ? c.GetString() ?? code : code;
                reason = json.TryGetProperty("reason", out JsonElement m) ? m.GetString() ?? reason : reason;
                source = json.TryGetProperty("source", out JsonElement so) ? so.GetString() ?? source : source;
                seq = json.TryGetProperty("seq", out JsonElement sq) && sq.ValueKind == JsonValueKind.Number && sq.TryGetInt64(out long v) ? v : null;
                at = json.TryGetProperty("at", out JsonElement at0) ? SyncState.ParseTime(at0.GetString()) : null;
            }
            catch (JsonException)
            {
                // Unparseable text becomes the reason word for word; code and source keep their
                // defaults.
                reason = raw; // not a structured message; kept verbatim.
            }
        }
        return new RejectedEvent(
            OutboxSeq: r.Long("seq"),
            EventId: r.TextOrEmpty("event_id"),
            Type: r.TextOrEmpty("event_type"),
            AggregateType: r.TextOrEmpty("aggregate_type"),
            AggregateUuid: r.TextOrEmpty("aggregate_uuid"),
            OccurredAt: r.TextOrEmpty("occurred_at"),
            Status: r.TextOrEmpty("status"),
            Code: code,
            Reason: reason,
            Source: source,
            Seq: seq,
            SettledAt: at);
    }

    private DateTimeOffset SafeNow()
    {
        // The system clock is the fallback when the database clock itself fails, so the error path
        // cannot throw again.
        try { return _db.Clock.Now; } catch (Exception) { return DateTimeOffset.Now; }
    }

    private void Publish(SyncStatus status)
    {
        // The status is stored before handlers run, so a subscriber that reads Current sees the
        // value it was handed.
        Volatile.Write(ref _current, status);
        EventHandler<SyncStatus>? handler = Changed;
        if (handler is null) return;
        // Each handler is invoked on its own, so one that throws still lets the later ones run.
        foreach (EventHandler<SyncStatus> one in handler.GetInvocationList().Cast<EventHandler<SyncStatus>>())
        {
            try { one(this, status); }
            catch (Exception)
            {
                // A subscriber's bug must not stop the next one (or this class).
            }
        }
    }
}
