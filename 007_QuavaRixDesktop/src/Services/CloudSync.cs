using System.Net.Http;
using System.Threading;
using QuavaRix.Licensing;
using QuavaRix.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The Cloud Sync module's brain: starts and stops the download/upload loop with the
/// signed-in session, and publishes what it knows for the dashboard tile and the sync
/// status page to show.
/// </summary>
/// <remarks>
/// The engine itself is <see cref="SyncWorker"/> (core); this adds the desktop wiring —
/// this PC's licence as the source of its legacy activation and its own credential
/// store — plus the UI-thread hop every dashboard binding needs: the worker reports
/// from its own thread, and a WPF property may only be written from the dispatcher.
/// </remarks>
public sealed partial class CloudSync : ObservableObject, ISyncStatus, ILegacyActivationSource, IDisposable
{
    private readonly AppDatabase _data;
    private readonly QuavaRix.Licensing.ILicenceStore _licences;
    private readonly QuavaRix.Licensing.IMachineIdentity _machine;
    private readonly QuavaRix.Sync.IDeviceCredentialStore _credentials;
    private readonly Func<HttpClient> _http;
    private readonly string? _snapshotFolder;
    private readonly Lock _lifecycle = new();

    private SyncWorker? _worker;
    private readonly SynchronizationContext? _ui;

    /// <summary>The shop database this engine is running against, or null when stopped.</summary>
    private QuavaRix.Data.AgroDatabase? _db;

    private readonly SyncOptions _options = new();

    /// <param name="snapshotFolder">
    /// Where a first download may keep the shop file on disk while it is read in
    /// (<see cref="SyncOptions.SnapshotFolder"/>). Left null, the engine's own default applies.
    /// </param>
    public CloudSync(AppDatabase data, QuavaRix.Licensing.ILicenceStore licences, QuavaRix.Licensing.IMachineIdentity machine,
        QuavaRix.Sync.IDeviceCredentialStore credentials, Func<SyncOptions, HttpClient> http,
        string? snapshotFolder = null)
    {
        _snapshotFolder = snapshotFolder;
        ArgumentNullException.ThrowIfNull(http);
        _data = data;
        _licences = licences;
        _machine = machine;
        _credentials = credentials;
        // Deferred so every client is built from the current _options, including changes made
        // after construction such as SnapshotFolder and Enabled.
        _http = () => http(_options);
        // Captured on the constructing thread; built off the UI thread, it is null and events are
        // raised on the worker's own thread.
        _ui = SynchronizationContext.Current;
    }

    /// <summary>A REST client carrying this module's transport settings.</summary>
    public QuavaRix.Sync.SyncApiClient Api() => new(_http(), _options);

    /// <summary>
    /// The seat the connected cloud reserved for this PC changed,
    /// raised on the UI thread when there is one.
    /// </summary>
    public event Action<Data.Replication.PcSeatInfo>? SeatChanged;

    /// <summary>Everything the module knows about its own state right now, as last published.</summary>
    public QuavaRix.Sync.SyncStatus? Snapshot { get; private set; }

    /// <summary>Whether the engine is running, whatever its switch says. For the Backup window.</summary>
    public bool IsStarted => _worker is not null;

    /// <summary>Whether the switch is on, though the engine may not be running yet.</summary>
    public bool IsEnabled => _options.Enabled;

    /// <summary>
    /// Start the engine against the shop database that is open now. Later calls do nothing
    /// until <see cref="StopAsync"/> runs.
    /// </summary>
    public void Start()
    {
        // Start, StopAsync and Dispose share this lock, so a worker is never created twice or
        // swapped while it is being stopped.
        using var _ = _lifecycle.EnterScope();
        // A second Start before StopAsync does nothing; a closed database also does nothing, so
        // _db stays null and SetEnabled keeps throwing.
        if (_worker is not null || !_data.IsOpen)
        {
            return;
        }

        _db = _data.Database;
        // ??= keeps a folder set earlier; the constructor's value fills it only when it is still
        // empty.
        _options.SnapshotFolder ??= _snapshotFolder;
        // Read from the database on every start, so the switch saved by an earlier run wins over
        // whatever _options held.
        _options.Enabled = QuavaRix.Sync.SyncSwitch.IsOn(_db);
        _worker = SyncWorker.Create(_db, _options, _http(), _credentials, this, null);
        _worker.Center.Changed += OnChanged;
        _worker.SeatChanged += seat =>
        {
            if (_ui is not null)
            {
                _ui.Post(_ => SeatChanged?.Invoke(seat), null);
            }
            else
            {
                SeatChanged?.Invoke(seat);
            }
        };
        _db.OutboxCommitted += OnOutboxCommitted;
        // Published before the worker starts, so the tile shows a state before the first report
        // arrives.
        Show(SyncStatus.Initial(_options.Enabled));
        _worker.Start();
    }

    /// <summary>Stop the engine and wait for the loops to end. Safe when it never ran.</summary>
    public async Task StopAsync()
    {
        SyncWorker? worker;
        using (_lifecycle.EnterScope())
        {
            worker = _worker;
            // Cleared under the lock, but the worker is stopped outside it, so a slow stop never
            // holds up Start or the property readers.
            _worker = null;
            if (_db is not null)
            {
                _db.OutboxCommitted -= OnOutboxCommitted;
            }

            _db = null;
        }

        if (worker is not null)
        {
            // Unhooked before awaiting the stop, so no status from the stopping loop is published
            // after the caller has moved on.
            worker.Center.Changed -= OnChanged;
            await worker.StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turn the synchronisation switch on or off from the desktop (the status page's
    /// toggle) and tell the engine to act on it at once. The PC's data-side switch — the
    /// same one the Backup window's Cloud sign-in turns on — so one choice holds everywhere.
    /// </summary>
    /// <param name="byOwner">True when the shop's owner chose this.</param>
    public void SetEnabled(bool on, bool byOwner = false)
    {
        // Keyed on _db rather than IsOpen: the switch can only be written while the engine is
        // started.
        if (_db is null)
        {
            throw new InvalidOperationException("The database is not open yet.");
        }

        if (byOwner)
        {
            SyncSwitch.SetByOwner(_db, on);
        }
        else
        {
            SyncSwitch.Set(_db, on);
        }

        _options.Enabled = on;
        // Priority, so the engine acts on the new switch at once; without a running worker only
        // the stored switch and _options change.
        _worker?.TriggerNow(force: true);
    }

    /// <summary>
    /// Whether this PC's synchronisation may be turned on because the shop's plan
    /// includes the cloud: the database is open, the switch is
    /// off, and the data-side switch allows it. See <see cref="TurnOnForPlan"/>.
    /// </summary>
    public bool MayTurnOnForPlan()
    {
        var database = _db;
        // _db is copied once so a concurrent StopAsync cannot set it to null between the check and
        // the read.
        return database is not null && !_options.Enabled && database.Read(SyncSwitch.MayTurnOnForPlan);
    }

    /// <summary>
    /// Turn this PC's synchronisation on because its plan includes the cloud
    /// (<see cref="SyncSwitch.TurnOnForPlan"/>), then tell the engine to act on
    /// it. False when the database is not open or the switch did not change.
    /// </summary>
    public bool TurnOnForPlan()
    {
        var database = _db;
        if (database is null || !SyncSwitch.TurnOnForPlan(database))
        {
            return false;
        }

        // Only after the database says the switch changed, so _options never claims a state the
        // stored switch lacks.
        _options.Enabled = true;
        _worker?.TriggerNow(force: true);
        return true;
    }

    /// <summary>Ask for an upload now (the status page's "Sync now").</summary>
    public void SyncNow() => _worker?.TriggerNow(force: true);

    // ILegacyActivationSource (the registration upgrade).
    QuavaRix.Sync.LegacyActivation? QuavaRix.Sync.ILegacyActivationSource.Current()
    {
        // This PC's own licence file: the one activation of this shop.
        return ActivationFrom(_licences.LoadAsync().AsTask().GetAwaiter().GetResult(), _machine);
    }

    /// <summary>What this PC's licence account looks like to the sync.</summary>
    internal static QuavaRix.Sync.LegacyActivation? ActivationFrom(
        QuavaRix.Licensing.LicenceState? state, QuavaRix.Licensing.IMachineIdentity machine) =>
        state is { IsActivated: true, Token: not null, LicenceKey.Length: > 0 }
            ? new QuavaRix.Sync.LegacyActivation(state.LicenceKey, state.Token,
                state.MachineId.Length > 0 ? state.MachineId : machine.GetMachineId())
            : null;

    /// <summary>What the module is doing, on its own terms — for the tile and the page.</summary>
    internal static (SyncState State, string? Detail) Classify(QuavaRix.Sync.SyncStatus? status)
    {
        if (status is null)
        {
            // No status yet reads as Synced, not Off.
            return (SyncState.Synced, null);
        }

        if (!status.Enabled)
        {
            return (SyncState.Off, null);
        }

        if (status.Paused is { } paused)
        {
            return (SyncState.Paused, paused.Message);
        }

        // Rejected records outrank the phase, so they show as Failed even while the engine is
        // syncing or offline.
        if (status.RejectedCount > 0)
        {
            return (SyncState.Failed, null);
        }

        return status.Phase switch
        {
            SyncPhase.Syncing => (SyncState.Syncing, null),
            SyncPhase.Waiting when status.LastError is not null => (SyncState.Offline, status.LastError?.Message),
            _ when status.LastError is not null => (SyncState.Offline, status.LastError.Message),
            _ when status.QueueLength > 0 => (SyncState.Syncing, null),
            _ => (SyncState.Synced, null),
        };
    }

    /// <summary>
    /// The "uploading the shop" sentence the dashboard tile shows while the first
    /// upload is in progress — null once it is over.
    /// </summary>
    internal static string? UploadText(QuavaRix.Sync.SnapshotProgress? progress)
    {
        return progress switch
        {
            { Stage: "waiting" } => "Getting your shop's data ready for the cloud…",
            { Stage: "importing" } => "Your shop's data is uploaded. QuavaRix Cloud is reading it in…",
            { } p => $"Uploading your shop's data to the cloud: {Megabytes(p.BytesSent, p.BytesTotal)} of {Megabytes(p.BytesTotal, p.BytesTotal)} MB",
            null => null,
        };
    }

    /// <summary>A size in megabytes the way QuavaRix shows them — "12.5" under 10 MB, "30" above.</summary>
    /// <remarks>
    /// Never rounded up in whole megabytes, so the sent size does not read as the total
    /// before it is.
    /// </remarks>
    private static string Megabytes(long bytes, long total)
    {
        var megabytes = bytes / 1_048_576.0;
        // The total picks the format for both numbers, so sent and total always share one style.
        // Example: 3.5 MB sent of 25 MB reads "3 of 25"; 1.2 of 4.8 reads "1.2 of 4.8".
        return total >= 10L * 1_048_576
            ? Math.Floor(megabytes).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : megabytes.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void Dispose()
    {
        SyncWorker? worker;
        using (_lifecycle.EnterScope())
        {
            worker = _worker;
            // The database subscription is dropped, but _db is kept, unlike in StopAsync.
            _worker = null;
            if (_db is not null)
            {
                _db.OutboxCommitted -= OnOutboxCommitted;
            }
        }

        // Capped, so an unreachable hosted server cannot hang the exit.
        if (worker is not null)
        {
            // Task.Run keeps the worker's continuations off the UI thread, so waiting here cannot
            // deadlock on the dispatcher. After 5 seconds the exit goes on and the stop keeps
            // running unwatched.
            _ = Task.Run(worker.StopAsync).Wait(TimeSpan.FromSeconds(5));
        }
    }

    private void OnOutboxCommitted(object? sender, EventArgs e)
        => _worker?.TriggerNow(force: false);

    private void OnChanged(object? sender, QuavaRix.Sync.SyncStatus status)
    {
        if (_ui is not null)
        {
            // Posted because Show writes bound properties, which the worker's thread may not do.
            _ui.Post(_ => Show(status), null);
        }
        else
        {
            Show(status);
        }
    }

    private void Show(QuavaRix.Sync.SyncStatus status)
    {
        Snapshot = status;
        var (state, detail) = Classify(status);
        // The counts are capped at int.MaxValue so a long count cannot wrap to a negative number
        // when it is narrowed.
        Pending = (int)Math.Min(status.QueueLength, int.MaxValue);
        Failed = (int)Math.Min(status.RejectedCount, int.MaxValue);
        LastSynced = status.LastSuccessAt;
        Detail = detail;
        Upload = status.Enabled ? UploadText(status.Snapshot) : null;
        // The cloud's refusal is shown only while sync is off; once sync is on, the text is
        // cleared.
        CloudCopyRefused = status.Enabled ? null : status.CloudCopyRefused?.Message;
        TwoWay = status.TwoWay;
        Issues = (int)Math.Min(status.OpenIssues, int.MaxValue);
        // State is written last, so anything that reacts to it already sees the other values from
        // the same status.
        State = state;
    }

    [ObservableProperty] private SyncState _state = SyncState.Off;
    [ObservableProperty] private int _pending;
    [ObservableProperty] private int _failed;
    [ObservableProperty] private DateTimeOffset? _lastSynced;
    [ObservableProperty] private string? _detail;

    /// <summary>The record upload's progress line, or null when none is running.</summary>
    [ObservableProperty] private string? _upload;

    /// <summary>
    /// Why the cloud refuses this PC's own data, or null. Published only while the
    /// synchronisation is off.
    /// </summary>
    [ObservableProperty] private string? _cloudCopyRefused;

    /// <summary>Whether two-way synchronisation is on, as last reported by the engine.</summary>
    [ObservableProperty] private bool _twoWay;

    /// <summary>How many open issues the engine reports, 0 when there are none.</summary>
    [ObservableProperty] private int _issues;
}
