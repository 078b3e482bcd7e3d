using System.Net.Http;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using Microsoft.Data.Sqlite;
namespace QuavaRix.Sync;

/// <summary>
/// The Sync Worker lifetime.
/// <para>
/// Started exactly once; <see cref="StopAsync"/> cancels the loop, lets an in-flight
/// round finish its current step and waits for it to drain. Single concurrency rule:
/// at most one sync round at a time — <see cref="TriggerNow"/> only releases the
/// wake-up signal and coalesces, it never starts a second concurrent round.
/// </para>
/// </summary>
public sealed class SyncWorker : IAsyncDisposable
{
    private readonly SyncOptions _options;
    private readonly AgroDatabase _db;
    private readonly SyncPusher _pusher;
    private readonly SyncPuller _puller;
    private readonly DeviceEnrolment _enrolment;
    private readonly ILegacyActivationSource _activation;
    private readonly IDeviceCredentialStore _store;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Backoff _backoff;
    private readonly MirrorSnapshots? _snapshots;
    private readonly FeedPuller? _feed;
    private readonly HttpClient? _http;

    private readonly SemaphoreSlim _round = new(1, 1);
    private readonly SemaphoreSlim _signal = new(0, 1);
    private readonly Lock _lifecycle = new();
    private CancellationTokenSource? _cts;
    private Task? _loop, _doorbell;
    private volatile bool _forceNext;

    private int _failures;
    private int _enrolFailures;
    private DateTimeOffset? _enrolRetryAt;
    private DateTimeOffset? _prunedAt;
    private readonly CloudSeatClient? _seats;

    public SyncWorker(
        SyncOptions options, AgroDatabase db, SyncPusher pusher, SyncPuller puller,
        DeviceEnrolment enrolment, ILegacyActivationSource activation, IDeviceCredentialStore store,
        SyncCenter center,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Backoff? backoff = null,
        MirrorSnapshots? snapshots = null, FeedPuller? feed = null, HttpClient? http = null,
        CloudSeatClient? seats = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _pusher = pusher ?? throw new ArgumentNullException(nameof(pusher));
        _puller = puller ?? throw new ArgumentNullException(nameof(puller));
        _enrolment = enrolment ?? throw new ArgumentNullException(nameof(enrolment));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Center = center ?? throw new ArgumentNullException(nameof(center));
        _delay = delay ?? ((d, token) => Task.Delay(d, token));
        _backoff = backoff ?? Backoff.From(options);
        _snapshots = snapshots;
        _feed = feed;
        _http = http;
        _seats = seats;
    }

    /// <summary>Fires on the sync thread after a confirmed drain switched this PC to the
    /// next writer or locked its seat. The host subscribes this to the dashboard
    /// publisher and to logout-on-revoke.</summary>
    public event Action<PcSeatInfo>? SeatChanged;

    /// <summary>The production worker over one open database.</summary>
    public static SyncWorker Create(AgroDatabase db, SyncOptions options, HttpClient http,
        IDeviceCredentialStore store, ILegacyActivationSource activation,
        ISyncEventApplier? applier = null)
    {
        var api = new SyncApiClient(http, options);
        var pusher = new SyncPusher(db, api, store, options);
        var puller = new SyncPuller(db, api, store, options, applier);
        var enrolment = new DeviceEnrolment(db, api, store);
        var center = new SyncCenter(db, options, store);
        var snapshots = new MirrorSnapshots(db, api, store, options);
        var feed = new FeedPuller(db, new CloudFeedSource(api, store));
        // The Doorbell rides the sync worker's lifecycle: started with the worker,
        // cancelled with it.
        return new SyncWorker(options, db, pusher, puller, enrolment, activation, store, center,
            snapshots: snapshots, feed: feed, http: http, seats: new CloudSeatClient(api));
    }

    /// <summary>The feed puller when this is a replica — null otherwise.</summary>
    public FeedPuller? Feed => _feed;

    /// <summary>The reportable state for the bell and the Help page.</summary>
    public SyncCenter Center { get; }

    /// <summary>True while the loop is running.</summary>
    public bool IsStarted
    {
        // Reads _loop once into a local, because StopAsync may null the field concurrently.
        get { var loop = _loop; return loop is { IsCompleted: false }; }
    }

    /// <summary>Start the loop once. A second call is a no-op.</summary>
    public void Start()
    {
        lock (_lifecycle)
        {
            if (IsStarted)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // CancellationToken.None so the task always starts and LoopAsync sees the cancellation
            // itself. A task cancelled before it ran would never reach its clean exit path.
            _loop = Task.Run(() => LoopAsync(token), CancellationToken.None);
            if (_feed is not null && _http is not null && _db.TwoWay)
            {
                // The Doorbell rides this lifecycle only when there is a feed to ring:
                // a two-way replica.
                var bell = new Doorbell(_http, _feed, _db,
                    _ => { Center.Refresh(); return Task.CompletedTask; });
                _doorbell = Task.Run(() => bell.RunAsync(token), CancellationToken.None);
            }
        }
    }

    /// <summary>Cancel the loop and wait for an in-flight round to finish its step;
    /// nothing is left half-applied. Safe to call twice.</summary>
    public async Task StopAsync()
    {
        Task? loop, bell;
        lock (_lifecycle)
        {
            // Cancel only under the lock. The awaits happen outside it, so a slow round never
            // blocks Start or another StopAsync on the lock.
            _cts?.Cancel();
            loop = _loop;
            bell = _doorbell;
        }

        foreach (var task in new[] { loop, bell })
        {
            if (task is null)
            {
                continue;
            }

            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Disposed only after both tasks have finished, so no running task still holds a token
        // from a disposed source.
        lock (_lifecycle)
        {
            _cts?.Dispose();
            _cts = null;
            _loop = null;
            _doorbell = null;
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// Wake the loop now. <paramref name="force"/>: the operator pressed Sync now — clear
    /// pause/backoff state and run one round, still one at a time. Never adds
    /// concurrency: a trigger arriving mid-round is a no-op, one waiting round drains
    /// (and carries the force flag), and the next round sends whatever was queued.
    /// </summary>
    public void TriggerNow(bool force = false)
    {
        if (force)
        {
            // Set before the release so the loop, which reads the flag after it wakes, always sees
            // the force request that woke it.
            _forceNext = true;
        }

        try
        {
            // The signal holds at most one release (max count 1), so repeated triggers collapse
            // into a single wake-up. The check plus the catch cover two callers racing past the
            // count test together.
            if (_signal.CurrentCount == 0)
            {
                _signal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>Run exactly one push-then-pull round now if none is running — the
    /// testable heart of the worker.</summary>
    public async Task<SyncRoundResult> RunRoundAsync(bool force = false, CancellationToken ct = default)
    {
        // Non-blocking take of the round gate. A second caller (the loop, or a direct call) gets
        // AlreadyRunning immediately instead of queueing a concurrent round.
        if (!_round.Wait(0))
        {
            return new SyncRoundResult(SyncRoundOutcome.AlreadyRunning, _options.PollInterval,
                null, null, null, null, null);
        }

        try
        {
            if (!_options.Enabled)
            {
                return new SyncRoundResult(SyncRoundOutcome.Disabled, _options.PollInterval,
                    null, null, null, null, null);
            }

            Center.SetRunning(true);
            var result = await RoundAsync(force, ct).ConfigureAwait(false);
            // Any round that returns normally resets the failure count, even a Paused or
            // NotEnrolled one. Only an unexpected exception grows it.
            _failures = 0;
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutting down: this round simply never happens.
            return new SyncRoundResult(SyncRoundOutcome.Cancelled, _options.PollInterval,
                null, null, null, null, null);
        }
        catch (Exception ex)
        {
            // A programming error inside one round must never take the shop down (and
            // must not escape into the loop's fire-and-forget task): report it and back
            // off like any other failure.
            var problem = new SyncProblem("sync.unexpected",
                "Sync stopped unexpectedly: " + ex.Message, SafeNow(), null);
            Center.Record(problem, committed: false);
            // The failure count grows with each consecutive unexpected error, so the backoff delay
            // lengthens. For example, the third failure in a row asks for Delay(3).
            return new SyncRoundResult(SyncRoundOutcome.Failed,
                _backoff.Delay(++_failures), null, null, null, problem, null);
        }
        finally
        {
            Center.SetRunning(false);
            Center.Refresh();
            // Released last, after the running flag is cleared and the centre refreshed, so a new
            // round can't start while state from this one is still being reported.
            _round.Release();
        }
    }

    /// <summary>One seat-control step: once a draining or locked seat has sent all its
    /// work, confirm the drain to the cloud, then switch to the next writer or lock
    /// the seat.</summary>
    private async Task SeatStepAsync(CloudSeatClient seats, DeviceCredential credential,
        CancellationToken ct)
    {
        var seat = await _db.ReadAsync(s => PcSeat.Read(s, credential.DeviceId))
            .ConfigureAwait(false);
        if (seat.State is not (SeatState.Drain or SeatState.Locked) || seat.Writer is not { } writer)
        {
            return;
        }

        // Only once everything queued has left.
        if (!await _db.ReadAsync(PcSeat.Drained).ConfigureAwait(false))
        {
            return;
        }

        // A mirror-only PC never confirms a drain.
        var role = await _db.ReadAsync(GoingBack.RoleHere).ConfigureAwait(false);
        if (role == GoingBackRole.Mirror)
        {
            return;
        }

        // If the cloud doesn't accept the drain, the local seat is left unchanged and the whole
        // step repeats next round.
        if (!(await seats.DrainedAsync(credential, writer, ct).ConfigureAwait(false)).Ok)
        {
            return; // the next round confirms
        }

        // Only a draining seat with a named next writer switches. A locked seat, or a drain with
        // no next writer, is locked here.
        if (seat.State == SeatState.Drain && seat.Next is { } next)
        {
            PcSeat.SwitchWriter(_db, next);
        }
        else
        {
            PcSeat.Lock(_db);
        }

        // Raised with the seat read before the switch, not with the switched state.
        SeatChanged?.Invoke(seat);
    }

    /// <summary>Download this seat's authoritative copy and apply it when the outbox is
    /// empty. True when a copy was applied. Never runs over queued work.</summary>
    public async Task<bool> DownloadAsync(CloudSeatClient seats, DeviceCredential credential,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(seats);
        // The query finds a pending or retry outbox row. Any such row blocks the download, so an
        // authoritative copy never overwrites unsent local changes.
        if (!await _db.ReadAsync(s => s.Scalar(
                "SELECT 1 FROM v2_sync_outbox WHERE status IN ('pending', 'retry') LIMIT 1") is null)
            .ConfigureAwait(false))
        {
            return false; // not while this PC's own changes are still unsent
        }

        var result = await seats.DownloadAsync(credential, ct).ConfigureAwait(false);
        if (!result.Ok)
        {
            return false; // the next poll retries; the shop stays on its full copy
        }

        // Applied on a background thread so it never stalls a UI thread awaiting this chain.
        await Task.Run(() => ReplicaDownload.Apply(_db, result.Value, _ => true), ct)
            .ConfigureAwait(false);
        return true;
    }

    // ---------------------------------------------------------------------

    private async Task<SyncRoundResult> RoundAsync(bool force, CancellationToken ct)
    {
        var now = _db.Clock.Now;

        // "Sync now" is the operator saying retry: clear every stop condition, then
        // run one round — still one at a time.
        if (force)
        {
            // Clears the pause, the pull retry time and every outbox row's retry time in one
            // write, so the push and pull below run immediately.
            await _db.WriteAsync(s =>
            {
                SyncState.Delete(s, "sync.paused");
                SyncState.Delete(s, "sync.pull.next_attempt_at");
                s.Execute(
                    "UPDATE v2_sync_outbox SET next_attempt_at = NULL "
                    + "WHERE status IN ('pending', 'retry') AND next_attempt_at IS NOT NULL");
                return true;
            }).ConfigureAwait(false);
            // The in-memory enrolment wait is cleared too, or a forced round could still be
            // refused by EnrolAsync.
            _enrolRetryAt = null;
        }

        // A seat locked on another PC stops talking entirely: push/pull against the
        // wrong shop must never happen.
        if (await _db.ReadAsync(PcSeat.Locked).ConfigureAwait(false))
        {
            return new SyncRoundResult(SyncRoundOutcome.Disabled, _options.PausedRecheckInterval,
                null, null, null, null, null);
        }

        // An active pause stops the whole round: no enrolment attempt, no push, no pull.
        var paused = await _db.ReadAsync(s => SyncState.GetProblem(s, "sync.paused"))
            .ConfigureAwait(false);
        // A pause with no end time, or one that has already passed, lets the round go on.
        if (paused?.Until is { } until && until > now)
        {
            return new SyncRoundResult(SyncRoundOutcome.Paused, Clamp(until - now), null, null,
                null, paused, null);
        }

        // Not enrolled yet (or a new re-activation on this PC): one enrolment step with
        // its own backoff, then the round continues.
        EnrolmentResult? enrolled = null;
        // Enrolment runs only when no credential is stored. A credential the server rejects is
        // caught later, through NeedsEnrolment from push or pull.
        if (_store.Load() is null)
        {
            var (result, wait) = await EnrolAsync(ct).ConfigureAwait(false);
            enrolled = result;
            if (result is not { IsEnrolled: true })
            {
                return new SyncRoundResult(PausedOrNotEnrolled(result), wait, null, null, result,
                    result is null ? null : new SyncProblem(result.Code, result.Message, SafeNow(), null),
                    null);
            }

            if (!result.Device.TenantSyncEnabled)
            {
                var problem = PauseDisabled();
                return new SyncRoundResult(SyncRoundOutcome.Paused, _options.PausedRecheckInterval,
                    null, null, result, problem, null);
            }
        }

        var push = await _pusher.PushAsync(ct).ConfigureAwait(false);
        if (push.Outcome == PushOutcome.NeedsEnrolment)
        {
            var (result, wait) = await EnrolAsync(ct).ConfigureAwait(false);
            enrolled = result ?? enrolled;
            if (result is not { IsEnrolled: true })
            {
                return new SyncRoundResult(PausedOrNotEnrolled(result), wait, push, null, result,
                    null, null);
            }

            // Retried only once. If it still reports NeedsEnrolment, the round continues with that
            // push result.
            push = await _pusher.PushAsync(ct).ConfigureAwait(false); // retry once, now enrolled
        }

        if (push.Outcome is PushOutcome.Paused or PushOutcome.BackingOff)
        {
            var outcome = push.Outcome == PushOutcome.Paused
                ? SyncRoundOutcome.Paused : SyncRoundOutcome.BackingOff;
            // The wait is clamped, so a retry time already in the past gives zero rather than a
            // negative delay.
            var wait = push.RetryAt is { } at ? Clamp(at - _db.Clock.Now) : _options.PausedRecheckInterval;
            return new SyncRoundResult(outcome, wait, push, null, enrolled, push.Problem, null);
        }

        PullResult pull;
        if (_feed is not null && _db.TwoWay)
        {
            // Two-way: the seat sends its credentials out first.
            var credential = _store.Load();
            // Credentials go out only after a push that actually ran, so not after a Paused or
            // BackingOff push. Those two outcomes have already returned above anyway.
            if (_seats is not null && credential is not null && push.Outcome is PushOutcome.Idle or PushOutcome.Drained or PushOutcome.More)
            {
                await _seats.SendCredentialsAsync(_db, credential, ct).ConfigureAwait(false);
            }

            // Only while a copy is awaited; the download itself refuses over queued work.
            if (_seats is not null && credential is not null
                && await _db.ReadAsync(TwoWayState.NeedsDownload).ConfigureAwait(false) is not null)
            {
                await DownloadAsync(_seats, credential, ct).ConfigureAwait(false);
            }

            var feed = await _feed.PullAsync(ct).ConfigureAwait(false);

            // Skipped on a rejected round: the seat it asked with was never validated.
            if (_seats is not null && credential is not null && feed.Problem is null)
            {
                await SeatStepAsync(_seats, credential, ct).ConfigureAwait(false);
            }

            // The puller's shape, so the feed reports like any other pull.
            pull = feed.Problem is null
                ? new PullResult(
                    feed.UpToDate ? PullOutcome.UpToDate : PullOutcome.More,
                    0, feed.Entries, feed.Entries, 0, feed.Cursor, null, null)
                : new PullResult(PullOutcome.BackingOff, 0, 0, 0, 0, feed.Cursor,
                    _db.Clock.Now + _options.PollInterval, feed.Problem);
            // The two-way path returns here and never runs the snapshot scan or the ordinary
            // puller below.
            Prune();
            return new SyncRoundResult(SyncRoundOutcome.Completed, NextRun(push, pull, null),
                push, pull, enrolled, push.Problem ?? pull.Problem, null);
        }

        SnapshotResult? scan = null;
        if (_snapshots is not null && push.Outcome is PushOutcome.Idle or PushOutcome.Drained or PushOutcome.More)
        {
            // Before anything is pulled: a refused snapshot switches sync off.
            scan = await _snapshots.RunAsync(() => Center.Refresh(), ct).ConfigureAwait(false);
            if (scan.Outcome == SnapshotOutcome.Refused)
            {
                // Switches the shared options off for this process. Every later round then returns
                // Disabled until something turns Enabled back on.
                _options.Enabled = false;
                return new SyncRoundResult(SyncRoundOutcome.Disabled, _options.PollInterval, push,
                    null, enrolled, scan.Problem, scan);
            }
        }

        pull = await _puller.PullAsync(ct).ConfigureAwait(false);
        if (pull.Outcome == PullOutcome.NeedsEnrolment)
        {
            var (result, wait) = await EnrolAsync(ct).ConfigureAwait(false);
            if (result is not { IsEnrolled: true })
            {
                return new SyncRoundResult(PausedOrNotEnrolled(result), wait, push, pull, result,
                    null, scan);
            }

            pull = await _puller.PullAsync(ct).ConfigureAwait(false);
        }

        if (pull.Outcome == PullOutcome.Paused)
        {
            var wait = pull.RetryAt is { } at ? Clamp(at - _db.Clock.Now) : _options.PausedRecheckInterval;
            return new SyncRoundResult(SyncRoundOutcome.Paused, wait, push, pull, enrolled, pull.Problem, scan);
        }

        Prune();
        return new SyncRoundResult(SyncRoundOutcome.Completed, NextRun(push, pull, scan), push,
            pull, enrolled, push.Problem ?? pull.Problem ?? scan?.Problem, scan);
    }

    /// <summary>The next poll gap: back-to-back while there is more to do (a queue to
    /// drain, a mirror to resume), the earliest wait a stage asked for, the regular
    /// interval otherwise.</summary>
    private TimeSpan NextRun(PushResult push, PullResult pull, SnapshotResult? scan)
    {
        // Zero here means "run again now". WaitAsync skips sleeping on a zero wait.
        if (push.Outcome == PushOutcome.More || pull.Outcome == PullOutcome.More
            || scan?.Outcome is SnapshotOutcome.Uploading or SnapshotOutcome.NeedsEnrolment)
        {
            return TimeSpan.Zero;
        }

        var now = _db.Clock.Now;
        // The earliest retry time any stage asked for wins. For example, push retry in 30 s and
        // pull retry in 2 min gives a 30 s wait.
        var waits = new[] { push.RetryAt, pull.RetryAt, scan?.RetryAt }
            .Where(t => t is not null).Select(t => Clamp(t!.Value - now)).ToList();
        return waits.Count > 0 ? waits.Min() : _options.PollInterval;
    }

    /// <summary>Prune confirmed outbox rows at most once a day.</summary>
    private void Prune()
    {
        var now = _db.Clock.Now;
        // A failed prune leaves _prunedAt unchanged, so the next round tries again instead of
        // waiting a day.
        if (_prunedAt is { } last && now - last < TimeSpan.FromDays(1))
        {
            return;
        }

        try
        {
            Outbox.PruneAcked(_db);
            _prunedAt = now; // only after a successful prune — a later round retries
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // Pruning is tidying: a locked pass simply happens next time.
        }
    }

    private static TimeSpan Clamp(TimeSpan wait) => wait < TimeSpan.Zero ? TimeSpan.Zero : wait;

    private static SyncRoundOutcome PausedOrNotEnrolled(EnrolmentResult? result)
        => result is null || result.Outcome is EnrolmentOutcome.NotMigrated or EnrolmentOutcome.NotActivated
                or EnrolmentOutcome.Unavailable or EnrolmentOutcome.RateLimited
            ? SyncRoundOutcome.NotEnrolled : SyncRoundOutcome.Paused;

    /// <summary>Enrol, honouring the enrolment backoff — shared by the round's own
    /// enrolment and both re-enrolments a push/pull can request. The wait is the
    /// enrolment backoff's own value for a plain failure, the pause recheck interval
    /// for any other refusal, and "now" for success.</summary>
    private async Task<(EnrolmentResult? Result, TimeSpan Wait)> EnrolAsync(CancellationToken ct)
    {
        var now = _db.Clock.Now;
        // Inside the backoff window, this returns a null result. PausedOrNotEnrolled maps null to
        // NotEnrolled.
        if (_enrolRetryAt is { } retryAt && retryAt > now)
        {
            return (null, retryAt - now);
        }

        var activation = _activation.Current();
        if (activation is null)
        {
            var problem = new EnrolmentResult(EnrolmentOutcome.NotActivated, "sync.not_activated",
                "This PC is not activated with a licence key, so it cannot join QuavaRix Cloud.",
                null, null, null);
            Center.Record(new SyncProblem(problem.Code, problem.Message, now, null), committed: false);
            return (problem, _options.PollInterval);
        }

        var result = await _enrolment.EnrolAsync(activation, ct).ConfigureAwait(false);
        if (result.IsEnrolled)
        {
            _enrolFailures = 0;
            _enrolRetryAt = null;
            return (result, TimeSpan.Zero);
        }

        TimeSpan wait;
        if (result.Outcome is EnrolmentOutcome.Unavailable or EnrolmentOutcome.RateLimited)
        {
            // The enrolment backoff's own value, or the server's hint when longer.
            wait = _backoff.Delay(++_enrolFailures);
            // The server's RetryAfter hint can only lengthen the wait, never shorten it below the
            // local backoff.
            if (result.RetryAfter is { } hinted && hinted > wait)
            {
                wait = hinted;
            }

            Center.Record(new SyncProblem(result.Code, result.Message, now, now + wait), committed: false);
        }
        else
        {
            wait = _options.PausedRecheckInterval;
            Center.Record(new SyncProblem(result.Code, result.Message, now, now + wait),
                committed: result.Outcome is not (EnrolmentOutcome.NotMigrated or EnrolmentOutcome.NotActivated));
        }

        // Every non-success outcome from the enrolment call sets the retry time, so failed and
        // refused attempts are both held off until it passes.
        _enrolRetryAt = now + wait;
        return (result, wait);
    }

    /// <summary>The shop switched sync off mid-round: pause quietly rather than error.</summary>
    private SyncProblem PauseDisabled()
    {
        var now = _db.Clock.Now;
        var problem = new SyncProblem("sync.disabled", "Cloud sync is not enabled for this shop yet.",
            now, now + _options.PausedRecheckInterval);
        Center.Record(problem, committed: true);
        return problem;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Read and cleared before the round, so a force arriving during this round is kept for
            // the next one rather than lost.
            var force = _forceNext;
            _forceNext = false;
            var result = await RunRoundAsync(force, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                await WaitAsync(result.NextRunIn, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Sleeps until the wait elapses, TriggerNow releases the signal, or the loop is cancelled. A
    /// zero or negative wait returns at once, so a "more to do" round runs back-to-back without
    /// touching the signal.
    /// </summary>
    private async Task WaitAsync(TimeSpan delay, CancellationToken ct)
    {
        if (delay <= TimeSpan.Zero)
        {
            ct.ThrowIfCancellationRequested();
            return;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var signal = _signal.WaitAsync(linked.Token);
        var timer = _delay(delay, linked.Token);
        await Task.WhenAny(signal, timer).ConfigureAwait(false);
        // Whichever of signal and timer lost is cancelled here so it stops waiting. If the timer
        // won, the pending signal wait is cancelled and never takes a later trigger's release, so
        // that trigger stays queued for the next wait.
        await linked.CancelAsync().ConfigureAwait(false);

        // Both tasks are awaited so a cancellation from either is observed here rather than left
        // unobserved. Real cancellation of the loop is then reported once, by the token check
        // below.
        await Observe(signal).ConfigureAwait(false);
        await Observe(timer).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
    }

    private static async Task Observe(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private DateTimeOffset SafeNow()
    {
        try
        {
            return _db.Clock.Now;
        }
        catch (Exception)
        {
            // Used only when the database clock itself throws, so reporting an unexpected error
            // cannot throw a second time.
            return DateTimeOffset.Now;
        }
    }
}
