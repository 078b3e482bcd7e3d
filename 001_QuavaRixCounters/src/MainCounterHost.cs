// The whole LAN counter server, started together and stopped together.
//
// Two listeners share this process and the one CounterHub:
//
//   the v2 endpoint          TLS, with pairing. The encrypted, preferred path.
//   the legacy endpoint      plain TCP, the till's pre-existing protocol.
//
// The discovery beacon is started here as well.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using QuavaRix.Core;
using QuavaRix.Counters.Host;
using QuavaRix.Data;

namespace QuavaRix.Counters;

public sealed record MainCounterHostOptions
{
    /// <summary>
    /// The settings for the hub that serves the counters.
    /// </summary>
    public required CounterHubOptions Hub { get; init; }

    public IPAddress ListenAddress { get; init; } = IPAddress.Any;
    public int Port { get; init; } = LanProtocol.Port;
    public int LegacyPort { get; init; } = LanProtocol.LegacyPort;
    public bool Legacy { get; init; }
    public bool Beacon { get; init; } = true;
    public IPEndPoint BeaconTarget { get; init; } = Discovery.Broadcast;
}

public sealed class MainCounterHost : IAsyncDisposable
{
    private readonly V2Listener _v2;
    private readonly MainCounterHostOptions _options;
    private readonly Lock _legacyGate = new();
    private LegacyListener? _legacy;
    private DiscoveryBeacon? _beacon;

    private MainCounterHost(CounterHub hub, V2Listener v2, MainCounterHostOptions options)
    {
        Hub = hub;
        _v2 = v2;
        _options = options;
    }

    public CounterHub Hub { get; }
    public int Port => _v2.Port;
    public int? LegacyPort { get { lock (_legacyGate) return _legacy?.Port; } }
    /// <summary>Whether the legacy listener is on.</summary>
    public bool LegacyEnabled => LegacyPort is not null;
    public string Fingerprint => _v2.Fingerprint;

    /// <summary>A till dialled the legacy port. The UI lights a pill.</summary>
    public event EventHandler? LegacySeen;

    /// <param name="certificate">
    /// The counter's own TLS identity. Its fingerprint is what a till
    /// recognises the counter by.
    /// </param>
    public static MainCounterHost Start(
        AgroDatabase database,
        X509Certificate2 certificate,
        MainCounterHostOptions options,
        Func<CounterHostLicence?> licence,
        IClock? clock = null)
    {
        var hub = new CounterHub(database, options.Hub, licence, clock);
        var v2  = new V2Listener(hub, certificate, options.ListenAddress, options.Port);
        try
        {
            // Bind the v2 port before the hub starts, so a failed bind only has
            // the hub to dispose.
            v2.Start();
        }
        catch
        {
            hub.Dispose();
            throw;
        }

        var host = new MainCounterHost(hub, v2, options);
        // The hub starts only after v2 has bound, and before the legacy listener and beacon that
        // hand it work.
        try
        {
            hub.Start();
            if (options.Legacy) host.SetLegacy(true);
        }
        catch
        {
            host.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
        if (options.Beacon)
            host._beacon = new DiscoveryBeacon(
                () => Discovery.Payload(hub.Licence().ShopName, host.Port, host.Fingerprint, LanProtocol.LegacyPort),
                options.BeaconTarget);
        return host;
    }

    /// <summary>
    /// Toggle the legacy listener.
    ///
    /// Turning it on reads the database engine first, so the switch refuses on
    /// a counter whose database cannot provide one.
    /// </summary>
    public void SetLegacy(bool on)
    {
        LegacyListener? stopping = null;
        lock (_legacyGate)
        {
            // Reading the engine is the check itself: if it throws, nothing has been bound yet and
            // _legacy stays null.
            if (on) _ = Hub.Database.Engine;   // may throw, refusing the switch

            if (on && _legacy is null)
            {
                var candidate = new LegacyListener(Hub, _options.ListenAddress, _options.LegacyPort);
                candidate.LegacySeen += (_, _) => LegacySeen?.Invoke(this, EventArgs.Empty);
                // The candidate is stored only after Start succeeds, so a failed bind leaves the
                // listener off and a later attempt can retry.
                candidate.Start();          // Bind can throw; the switch resets
                _legacy = candidate;
            }
            else if (!on && _legacy is not null)
            {
                stopping = _legacy;
                _legacy = null;
            }
        }
        // Fire and forget: the switch does not wait for the listener to close.
        if (stopping is not null) _ = stopping.DisposeAsync().AsTask();
        Hub.RaiseCountersChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // Teardown runs in reverse: the beacon stops advertising first, then the listeners close,
        // and the hub stops last once nothing can hand it a connection.
        _beacon?.Dispose();
        LegacyListener? l;
        lock (_legacyGate) { l = _legacy; _legacy = null; }
        if (l is not null) await l.DisposeAsync().ConfigureAwait(false);
        await _v2.DisposeAsync().ConfigureAwait(false);
        await Hub.StopAsync().ConfigureAwait(false);
    }
}

public sealed record PairingRefusal(string Code, string Message);
