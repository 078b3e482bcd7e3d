/*
 * Tracks the cloud plan state: it shows the answer kept in the local database first, then a
 * background loop reads the server through CloudSubscriptionClient and re-evaluates the answer
 * against the clock. Start needs an open database and begins at most one loop; Dispose cancels it.
 * The loop and ReadAsync share _answer and _failures, and Show moves plan changes onto the
 * captured UI context before raising PropertyChanged.
 */
using System.Diagnostics;
using QuavaRix.Core;
using QuavaRix.Desktop.Startup;
using QuavaRix.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.Services;

public sealed partial class PlaceholderCloudPlanStatus : ObservableObject, ICloudPlanStatus
{
    /// <summary>
    /// Used where no service runs; its generated Plan stays Unknown unless set.
    /// </summary>
    [ObservableProperty]
    private CloudPlanState _plan = CloudPlanState.Unknown;
}

public sealed class CloudPlanService : ObservableObject, ICloudPlanStatus, IDisposable
{
    /// <summary>
    /// Wait after a successful read; RecheckEvery caps each sleep so the kept answer is
    /// re-evaluated against the clock at least that often between reads, and RefusedRetry follows a
    /// refusal or a missing activation.
    /// </summary>
    public static readonly TimeSpan ReadEvery = TimeSpan.FromHours(6);
    public static readonly TimeSpan RecheckEvery = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan RefusedRetry = TimeSpan.FromHours(1);

    private readonly AppDatabase _data;
    private readonly ILegacyActivationSource _activation;
    private readonly Func<System.Net.Http.HttpClient> _http;
    private readonly IClock _clock;
    private readonly SyncOptions _options = new();
    /// <summary>
    /// Gives the failure delay for the count held in _failures, built with these two spans; a
    /// successful read resets that count.
    /// </summary>
    private readonly Backoff _backoff = new(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(30));
    private readonly Lock _lifecycle = new();
    private SynchronizationContext? _ui;
    private CloudPlanState _plan = CloudPlanState.Unknown;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private CloudPlanAnswer? _answer;
    private int _failures;

    public CloudPlanService(AppDatabase data, ILegacyActivationSource activation, Func<SyncOptions, System.Net.Http.HttpClient> http, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(http);
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Every client built here shares the same _options instance.
        _http = () => http(_options);
        // Captured here if construction happens on the UI thread, otherwise again at Start.
        _ui = SynchronizationContext.Current;
    }

    public CloudPlanState Plan => _plan;

    public event Action<CloudPlanState>? Answered;

    public bool IsStarted => _loop is not null && !_loop.IsCompleted;

    public CloudPlanState Cached()
    {
        // Without an open database the plan is Unknown; otherwise the kept answer is evaluated
        // without any network call.
        if (!_data.IsOpen)
            return CloudPlanState.Unknown;
        return CloudPlan.Evaluate(Load(_data.Database), _clock.Now);
    }

    public void Start(Task? licenceCheck = null)
    {
        using (_lifecycle.EnterScope())
        {
            // A second call returns early even after the loop has ended, because _loop is never
            // cleared.
            if (_loop is not null || !_data.IsOpen)
                return;
            if (_ui == null)
                _ui = SynchronizationContext.Current;
            var db = _data.Database;
            _answer = Load(db);
            // The kept answer is shown before any network read, so the UI has a state at once.
            Show(CloudPlan.Evaluate(_answer, _clock.Now));
            var client = new CloudSubscriptionClient(db, new SyncApiClient(_http(), _options));
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Task.Run gets no token, so the loop always starts and handles cancellation itself.
            _loop = Task.Run(() => LoopAsync(db, client, licenceCheck, token), CancellationToken.None);
        }
    }

    public void Dispose()
    {
        using (_lifecycle.EnterScope())
        {
            var cts = _cts;
            if (cts == null)
                return;
            // Only cancels; the loop ends at its next await, and the token source is not disposed
            // here.
            cts.Cancel();
        }
    }

    private async Task LoopAsync(QuavaRix.Data.AgroDatabase db, CloudSubscriptionClient client, Task? licenceCheck, CancellationToken ct)
    {
        if (licenceCheck != null)
        {
            try
            {
                // A failing licence check is ignored so the plan is still read; cancellation while
                // waiting ends the loop.
                await licenceCheck.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        var sinceRead = Stopwatch.StartNew();
        // Zero, so the first pass reads at once.
        TimeSpan wait = TimeSpan.Zero;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (sinceRead.Elapsed >= wait)
                {
                    wait = await ReadAsync(client, ct).ConfigureAwait(false);
                    sinceRead.Restart();
                }
                // A failed cache load keeps the previous answer instead of blanking the plan.
                _answer = Load(db) ?? _answer;
                Show(CloudPlan.Evaluate(_answer, _clock.Now));
                TimeSpan remaining = wait - sinceRead.Elapsed;
                // Sleep is held between one second and RecheckEvery: with wait at 6 hours and 10
                // seconds elapsed it sleeps 15 minutes, then re-evaluates without a read until 6
                // hours have passed.
                await Task.Delay(remaining < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : remaining > RecheckEvery ? RecheckEvery : remaining, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                AppLog.Error("Cloud plan", exception);
                // An unexpected error counts as a failure and sets the next read to the backoff
                // delay; this sleep is capped at RecheckEvery like the normal path.
                wait = _backoff.Delay(++_failures);
                sinceRead.Restart();
                try
                {
                    await Task.Delay(RecheckEvery < wait ? RecheckEvery : wait, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private async Task<TimeSpan> ReadAsync(CloudSubscriptionClient client, CancellationToken ct)
    {
        var legacy = _activation.Current();
        // Without a legacy activation there is nothing to ask with, so the next read waits
        // RefusedRetry.
        if (legacy is null)
            return RefusedRetry;
        var result = await client.ReadAsync(legacy, ct).ConfigureAwait(false);
        if (result.IsRead)
        {
            _failures = 0;
            _answer = result.Answer;
            CloudSubscriptionInfo? sub = result.Answer.Subscription;
            AppLog.Info($"Cloud plan: {result.Answer.Edition}{(sub is null ? string.Empty : ", " + sub.Status)}, cloud {(result.Answer.CloudAllowed ? "allowed" : "not allowed")}.");
            // Answered is raised on the loop's thread, not posted to the UI context as Show is.
            Answered?.Invoke(CloudPlan.Evaluate(_answer, _clock.Now));
            return ReadEvery;
        }
        if (result.IsTransient)
        {
            int failures = ++_failures;
            // Only the first of a run of transient failures is logged.
            if (failures == 1)
                AppLog.Warn($"Cloud plan not read ({result.Code}): {result.Message} The last answer stays; retrying.");
            TimeSpan delay = _backoff.Delay(_failures);
            // A server retry hint longer than the backoff delay wins.
            return result.RetryAfter is { } after && after > delay ? after : delay;
        }
        AppLog.Warn($"Cloud plan refused ({result.Code}): {result.Message}");
        return RefusedRetry;
    }

    private static CloudPlanAnswer? Load(QuavaRix.Data.AgroDatabase db)
    {
        try
        {
            // Only these read errors are swallowed; others go to the loop's error path.
            return CloudSubscriptionClient.Cached(db);
        }
        catch (Exception exception) when (exception is SqliteException or InvalidOperationException or IOException)
        {
            AppLog.Warn($"The kept Cloud plan could not be read ({exception.GetType().Name}).");
            return null;
        }
    }

    private void Show(CloudPlanState plan)
    {
        void Apply()
        {
            // Raises PropertyChanged only on a real change, and runs on the UI context when one
            // was captured and the caller is on another.
            if (plan == _plan)
                return;
            _plan = plan;
            OnPropertyChanged(nameof(Plan));
        }
        var context = _ui;
        if (context != null && SynchronizationContext.Current != context)
            context.Post(state => Apply(), null);
        else
            Apply();
    }
}
