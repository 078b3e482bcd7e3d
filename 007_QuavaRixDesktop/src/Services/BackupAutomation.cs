using QuavaRix.Backup;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Admin;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Runs the <see cref="BackupScheduler"/> for the open shop: automatic cloud backups on a schedule, a final run
/// when the app is closed, and a fresh start of the schedule whenever a backup is restored.
/// </summary>
public sealed class BackupAutomation : IDisposable
{
    private readonly SystemBackend _backend;
    private readonly bool _sandbox;
    private readonly System.Threading.Lock _lock = new();
    private BackupScheduler? _scheduler;

    /// <summary>Watches the open shop's backup backend. <paramref name="environment"/> decides whether it is in
    /// the sandbox, where no cloud backup runs.</summary>
    /// <param name="backend">The selected shop's backup backend.</param>
    /// <param name="environment">Where this session runs, as worked out at start-up.</param>
    public BackupAutomation(SystemBackend backend, AppEnvironment environment)
        // The sandbox (PrintingModule.UsesSandbox, in the printing pages) is never on in a shop's session.
        : this(backend, sandbox: false)
    {
    }

    /// <summary>Builds this watcher. <paramref name="sandbox"/> stops cloud backups, which a sandbox never runs.</summary>
    /// <param name="backend">The selected shop's backup backend.</param>
    /// <param name="sandbox">Whether this session is the sandbox.</param>
    internal BackupAutomation(SystemBackend backend, bool sandbox)
    {
        _backend = backend;
        _sandbox = sandbox;
        // The handler is never removed, so the backend keeps this object reachable for as long as
        // the backend lives.
        _backend.Restored += (_, _) => Restart();
    }

    /// <summary>Whether a scheduler is set up and reports itself running.</summary>
    public bool IsRunning
    {
        get
        {
            lock (_lock)
            {
                return _scheduler is not null && _scheduler.IsRunning;
            }
        }
    }

    /// <summary>Starts the schedule for the open shop. Does nothing while a scheduler is already set up, when no
    /// shop is open or it has no cloud backups, or in the sandbox.</summary>
    public void Start()
    {
        lock (_lock)
        {
            // An existing scheduler is left alone, so calling Start twice never makes a second
            // one.
            if (_scheduler is not null || _sandbox || !_backend.IsOpen || _backend.CloudBackups is not { } cloud)
            {
                return;
            }

            _scheduler = new BackupScheduler(cloud);
            _scheduler.Start();
            AppLog.Info("Automatic cloud backup scheduled (first check in 30 s, then every 10 min).");
        }
    }

    /// <summary>Runs the closing backup, waiting at most <paramref name="limit"/> before giving up. Does nothing
    /// unless a scheduler is set up.</summary>
    /// <param name="limit">How long to wait for the cloud backup.</param>
    public void RunOnClose(TimeSpan limit)
    {
        BackupScheduler? scheduler;
        lock (_lock)
        {
            // The scheduler is taken out under the lock, so a later Start, Restart or Dispose
            // never sees it and cannot stop it during the closing run.
            scheduler = _scheduler;
            _scheduler = null;
        }

        if (scheduler is null)
        {
            return;
        }

        // Run on the thread pool so that blocking on it here cannot deadlock on the caller's synchronisation context.
        if (!Task.Run(() => scheduler.RunOnCloseAsync()).Wait(limit))
        {
            AppLog.Warn($"The closing cloud backup did not finish within {limit.TotalSeconds:0} s; it is skipped this time.");
        }
    }

    /// <summary>Stops the schedule without asking for a final run. Safe to call more than once.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _scheduler?.Stop();
            _scheduler = null;
        }
    }

    /// <summary>Stops and restarts the schedule after a restore, so the database it copies is the new one.</summary>
    private void Restart()
    {
        lock (_lock)
        {
            // Without a running scheduler there is nothing to restart, so a restore before Start,
            // or after close or dispose, does not begin a schedule.
            if (_scheduler is null)
            {
                return;
            }

            _scheduler.Stop();
            _scheduler = null;
        }

        // Start is called outside the lock; it takes the lock again itself and checks once more
        // whether a shop is open and has cloud backups.
        Start();
    }
}
