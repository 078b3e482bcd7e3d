/*
 * Runs the network hub that lets tills connect when this PC's stored role is main counter, and
 * reports its state to the UI through Problem and the Changed and ShopChanged events. Start reads
 * the device record, prepares the certificate, starts MainCounterHost with Licence as its licence
 * callback, wires the hub's events and publishes the host. Startup failures become a user-facing
 * Problem rather than an exception. Legacy protocol state lives in the device store, which both
 * LegacyModeNow and SetLegacyMode update. _gate guards only the _host reference.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using QuavaRix.Counters;
using QuavaRix.Core;
using QuavaRix.Counters.Host;
using QuavaRix.Data;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Services.AutoUpdate;
using QuavaRix.Data.Remote;
using QuavaRix.Licensing;
using QuavaRix.Legacy;
using QuavaRix.Update;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.Services.Counters;

/// <summary>Runs the counter hub on a main counter (§7.3.1–7.3.4).</summary>
public sealed class MainCounterService : IAsyncDisposable, IDisposable
{
    private readonly Lock _gate = new();
    private readonly AppEnvironment _environment;
    private readonly AppDatabase _data;
    private readonly CounterDeviceStore _device;
    private readonly ILicenceStore _licences;
    private readonly DatabaseShopSettings _settings;
    private readonly IClock _clock;
    /// <summary>
    /// Until Start supplies the real check, tills see a locked licence. Licence calls this delegate
    /// on every request, so unlock changes show up without a re-read.
    /// </summary>
    private Func<bool> _licenceUnlocked = () => false;
    private LicenceState _licence = LicenceState.Empty;
    /// <summary>
    /// Starts at DateTimeOffset.MinValue, so the first Licence call always reads the store.
    /// </summary>
    private DateTimeOffset _licenceReadAt;
    private MainCounterHost? _host;

    public MainCounterService(
        AppEnvironment environment,
        AppDatabase data,
        CounterDeviceStore device,
        ILicenceStore licences,
        DatabaseShopSettings settings,
        IClock clock)
    {
        _environment = environment;
        _data = data;
        _device = device;
        _licences = licences;
        _settings = settings;
        _clock = clock;
    }

    /// <summary>The running host, or null.</summary>
    public MainCounterHost? Host { get { lock (_gate) return _host; } }

    /// <summary>Why it could not start, for the UI; null when running.</summary>
    public string? Problem { get; private set; }

    public event EventHandler? Changed;
    public event EventHandler? ShopChanged;

    /// <summary>The certificate file, for the fingerprint shown in "Device".</summary>
    public string CertificateFile => Path.Combine(_environment.StateDirectory, "counters", "host-cert.dat");

    /// <summary>Opens the port — only when this PC is a main counter (§7.5, §10.2).</summary>
    public void Start(Func<bool> licenceUnlocked) =>
        Start(licenceUnlocked, null);

    /// <summary>
    /// Opens the counter port when no hub runs yet; <paramref name="options"/> replaces the default host options.
    /// </summary>
    internal void Start(Func<bool> licenceUnlocked, MainCounterHostOptions? options)
    {
        var device = _device.Load();
        // Returns without raising Changed unless the role is Main, the database is open and no
        // host runs yet, so a second Start is a no-op.
        if (device.Role != CounterRole.Main || !_data.IsOpen || Host is not null) return;

        _data.Database.MainDrawerName = device.MainName;
        _licenceUnlocked = licenceUnlocked;
        // Besides deciding, LegacyModeNow may persist LegacyMode = false when the idle window has
        // passed.
        bool legacy = LegacyModeNow(device);
        try
        {
            var cert = HostCertificate.LoadOrCreate(CertificateFile);
            // The caller's options, or the defaults, are copied with `with`, so Legacy always
            // follows LegacyModeNow whatever the options held.
            var host = MainCounterHost.Start(
                _data.Database,
                cert,
                (options ?? new MainCounterHostOptions
                {
                    Hub = new CounterHubOptions
                    {
                        AppVersion = Company.Version,
                        Updates = new MainCounterUpdates(UpdatePaths.ForMachine()),
                    },
                }) with
                {
                    Legacy = legacy,
                },
                Licence,
                _clock);
            host.Hub.CountersChanged += (_, _) => OnCountersChanged();
            // A till uploaded its local changes: re-check the shop's cloud connection (§10.3).
            host.Hub.RemoteCommitted += (_, _) => ShopChanged?.Invoke(this, EventArgs.Empty);
            // Throttles store writes to at most one per hour of legacy traffic: last seen 10:00, a
            // connection at 10:40 writes nothing, one at 11:05 writes 11:05.
            host.LegacySeen += (_, _) =>
            {
                if (_device.Load().LegacyLastSeen is not { } seen || _clock.Now - seen > TimeSpan.FromHours(1))
                    _device.Update(d => d with { LegacyLastSeen = _clock.Now });
            };
            // Published under the lock only after every handler is attached, so Host never exposes
            // a half-wired hub.
            lock (_gate) _host = host;
            Problem = null;
            if (_data.Database.Read(QuavaRix.Data.Replication.TwoWayState.IsOn))
                host.Hub.CloudNotice = "This shop now runs on QuavaRix Cloud: sign in to the cloud on this PC.";
            AppLog.Info(
                $"Main counter: listening on TCP {host.Port} (TLS)"
                + (legacy ? $" and {host.LegacyPort} (legacy protocol 2)" : string.Empty)
                + $"; certificate {host.Fingerprint[..16]}…");
            // Runs after the host is published; ImportLegacyPairings logs its own failures and
            // does not throw out of Start.
            if (legacy) ImportLegacyPairings();
            UpdateCounterIdentity();
        }
        catch (Exception ex) when (ex is SocketException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            // A SocketException means the port is taken; every other caught type comes from
            // certificate loading or file access.
            Problem = ex is SocketException
                ? "Tills cannot connect: another program is using the counters' network port on this PC. Restart the PC; if it keeps happening, call Fenrelia support."
                : "Tills cannot connect: this PC's counter certificate could not be prepared. Call Fenrelia support.";
            AppLog.Error("Main counter host (start)", ex);
        }

        // Raised after both success and handled failure, so the UI can refresh either Host or
        // Problem.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Shows (or clears) the "this shop runs in QuavaRix Cloud" notice on the till Device page (§10.8).</summary>
    public void SetCloudNotice(bool onCloud)
    {
        if (Host is { } host)
            host.Hub.CloudNotice = onCloud
                ? "This shop now runs on QuavaRix Cloud: sign in to the cloud on this PC."
                : null;
    }

    private CounterHostLicence Licence()
    {
        // Caches the stored licence for 30 seconds: read at 12:00:00, calls until 12:00:30 reuse
        // it. On a failed read _licenceReadAt is left unchanged, so the next call tries again.
        if (_clock.Now - _licenceReadAt > TimeSpan.FromSeconds(30))
        {
            // Keep the last one on a read failure — "unactivated" against a till is far worse than stale for 30 s.
            try { _licence = _licences.LoadAsync().AsTask().GetAwaiter().GetResult(); _licenceReadAt = _clock.Now; }
            catch (Exception ex) when (ex is IOException or CryptographicException or InvalidOperationException)
            { AppLog.Error("Reading the licence for a till", ex); }
        }

        // A non-blank shop_name setting overrides the licence's shop name.
        var shopName = _settings.Get("shop_name", "");
        return new CounterHostLicence(
            string.IsNullOrWhiteSpace(shopName) ? _licence.ShopName : shopName,
            _licenceUnlocked(),
            _licence.Product,
            _licence.SeatLimit);
    }

    /// <summary>Forces a licence re-read on the next counter request — call after activation or deactivation.</summary>
    public void LicenceChanged() => _licenceReadAt = DateTimeOffset.MinValue;

    /// <summary>The host's view of the shop licence — what the till (and the purchase-deadline gate) see.</summary>
    public CounterHostLicence? CurrentLicence() => Licence();

    /// <summary>The legacy protocol runs while a legacy till is connected, and for 30 days after the last one (§7.3.4).</summary>
    private bool LegacyModeNow(CounterDevice device)
    {
        if (!device.LegacyMode) return false;
        // Uses whichever of the two timestamps is latest, since Max skips nulls. If both are null,
        // it yields now, and the mode stays on for a full window.
        var since = new[] { device.LegacyLastSeen, device.LegacyModeSince }.Max() ?? _clock.Now;
        if (_clock.Now - since <= LanProtocol.LegacyIdleOff) return true;
        // Stored off so later starts skip the legacy port until SetLegacyMode turns it back on.
        _device.Update(d => d with { LegacyMode = false });
        AppLog.Info("Legacy Multi-Counter tills: none connected for 30 days; the legacy protocol is now off.");
        return false;
    }

    /// <summary>The main counter's switch (§10.5.5): the second pair of doors opens on a link action.</summary>
    public void SetLegacyMode(bool on)
    {
        // Turning on restarts the idle window at now. Turning off keeps the old LegacyModeSince.
        _device.Update(d => d with { LegacyMode = on, LegacyModeSince = on ? _clock.Now : d.LegacyModeSince });

        try
        {
            // With no host running, only the stored flag changes, and the next Start applies it
            // through LegacyModeNow.
            Host?.SetLegacy(on);
            if (on) ImportLegacyPairings();
        }
        catch (SocketException ex)
        {
            AppLog.Error("Legacy protocol (switch)", ex);
            // The stored flag was already saved before this throw, and Changed is not raised on
            // this path.
            throw new DomainException("legacy_port", "Older tills cannot connect: another program is using their network port (8420) on this PC.");
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ImportLegacyPairings()
    {
        try
        {
            var prefs = LegacyPreferences.Load(Path.Combine(_environment.Legacy.MultiCounterDataFolder, "shared_preferences.json"));
            // Only a non-empty pairing string is imported.
            if (prefs.GetString("paired_counter_tokens") is { Length: > 0 } json)
            {
                var imported = _data.Database.Write(s =>
                {
                    s.ChangedTables = new HashSet<string> { "v2_counters" };
                    // The import returns the number of tills kept, and only a positive count is
                    // logged.
                    return CounterRegistry.ImportLegacyPairings(s, json, _clock.Now);
                });
                if (imported > 0) AppLog.Info($"Legacy Multi-Counter: {imported} paired till(s) kept from the old main counter.");
            }
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        { AppLog.Error("Legacy pairings (import)", ex); }
    }

    private void OnCountersChanged()
    {
        UpdateCounterIdentity();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateCounterIdentity()
    {
        if (!_data.IsOpen) return;
        try
        {
            // The database carries the main identity only while at least one counter is active;
            // otherwise it is cleared to null.
            bool coordinating = _data.Database.Read(s => CounterRegistry.Active(s).Count > 0);
            _data.Database.Counter = coordinating ? CounterIdentity.Main(_device.Load().MainName) : null;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { AppLog.Error("Counters (identity)", ex); }
    }

    /// <summary>
    /// Blocks for at most 3 seconds. If the wait times out, Wait returns false and disposal carries
    /// on in the background.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));

    public async ValueTask DisposeAsync()
    {
        MainCounterHost? host;
        // Swapping the reference under the lock makes concurrent or repeated disposal dispose the
        // host once.
        lock (_gate) { host = _host; _host = null; }
        if (host is not null) await host.DisposeAsync().ConfigureAwait(false);
    }
}
