namespace QuavaRix.Backup;

/// <summary>
/// The background loop: one backup on launch, then every <see cref="Period"/>, plus a
/// final one when the app closes.
///
/// Ten-minute cadence mirrors the legacy setInterval(runAutoBackupIfNeeded, 10*60*1000).
/// </summary>
public sealed class BackupScheduler : IAsyncDisposable
{
    /// <summary>legacy setTimeout(..., 30000)</summary>
    public static readonly TimeSpan FirstRunDelay = TimeSpan.FromSeconds(30);

    /// <summary>legacy setInterval(..., 10 * 60 * 1000)</summary>
    public static readonly TimeSpan Period = TimeSpan.FromMinutes(10);

    private readonly CloudBackupService _cloud;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private ITimer? _first;
    private ITimer? _periodic;

    public BackupScheduler(CloudBackupService cloud, TimeProvider? time = null)
    {
        _cloud = cloud;
        _time = time ?? TimeProvider.System;
    }

    public bool IsRunning
    {
        // Only the periodic timer counts; the one-shot first timer is still held after it fires
        // until Stop or the next Start.
        get { lock (_lock) return _periodic is not null; }
    }

    public void Start()
    {
        lock (_lock)
        {
            StopTimers();
            // Start cancels any existing timers first, so calling it twice never leaves two
            // periodic loops running.
            _first = _time.CreateTimer(_ => Fire(), null, FirstRunDelay, Timeout.InfiniteTimeSpan);
            // The periodic timer starts its own ten-minute clock now rather than after the first
            // run, so the second backup comes ten minutes after launch, not 10:30.
            _periodic = _time.CreateTimer(_ => Fire(), null, Period, Period);
        }
    }

    public void Stop()
    {
        lock (_lock) StopTimers();
    }

    /// <summary>
    /// The app-close backup: stop scheduling, then run one last backup and let it upload.
    /// </summary>
    public Task<bool> RunOnCloseAsync(CancellationToken ct = default)
    {
        // Timers are stopped before the final backup so a timer tick cannot start a second backup
        // alongside the close one.
        Stop();
        return _cloud.AutoBackupIfNeededAsync(force: true, ct);
    }

    /// <summary>The UPDATE gate's closeApp(forceBack=1) backup.</summary>
    public Task<bool> ForceAsync(CancellationToken ct = default) => _cloud.AutoBackupIfNeededAsync(force: true, ct);

    public ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }

    private void Fire()
    {
        // Fire-and-forget: scheduling itself must never throw.
        _ = _cloud.AutoBackupIfNeededAsync(force: false);
    }

    private void StopTimers()
    {
        // Disposing a timer that is already gone is harmless, and nulling afterwards lets
        // IsRunning report false.
        _first?.Dispose();
        _periodic?.Dispose();
        _first = null;
        _periodic = null;
    }
}
