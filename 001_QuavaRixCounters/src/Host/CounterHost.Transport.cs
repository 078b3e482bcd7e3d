using System.Net.WebSockets;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Counters.Host;

/// <summary>A link to one connected counter. The protocol — <c>hub.*</c> frames
/// and replies — is identical over both transports and is carried by
/// <see cref="HostRuntime"/>; only <see cref="PushChanged"/>/<see cref="OnClose"/> differ. That is
/// what keeps the two from drifting apart: there is no second copy of the protocol to diverge.</summary>
internal abstract class HubLink
{
    /// <summary>The only thing about a legacy v1 counter: it has no durable push inbox and cannot
    /// answer <c>hostTxn.*</c>, so the hub holds no attached transaction for it and the host runs its
    /// transactions on the same guarded path as the main counter. Surfaced in the status block.</summary>
    public abstract bool IsLegacy { get; }

    /// <summary>Deliver (or queue, for reconnect-order-independent transports) a <c>hub.changed</c>
    /// nudge naming data another counter just wrote.</summary>
    public abstract void PushChanged(IReadOnlyCollection<string> tables);

    /// <summary>Transport teardown beyond marking <see cref="IsClosed"/>.</summary>
    protected abstract void OnClose();

    protected HubLink(string address, DateTimeOffset now)
    {
        // LastHeard starts at connect time, so a link that never sends a frame still ages from
        // when it connected.
        _lastHeardTicks = now.UtcTicks;
        Id = Guid.NewGuid().ToString("N");
        Address = address;
        ConnectedAt = now;
    }

    /// <summary>Internal connection id (not the counter id). Keys each transport's send lock and
    /// this link's key range of the hub's a2h ack block.</summary>
    public string Id { get; }
    /// <summary>"host:port" of the peer, for the status page.</summary>
    public string Address { get; }
    public DateTimeOffset ConnectedAt { get; }
    /// <summary>
    /// The time is kept as UTC ticks in a long so Heard and LastHeard can use Interlocked across
    /// threads without tearing. The offset is therefore always zero.
    /// </summary>
    public DateTimeOffset LastHeard => new(Interlocked.Read(ref _lastHeardTicks), TimeSpan.Zero);
    public PairedCounter? Counter { get; set; }
    public string? AppVersion { get; set; }

    private long _lastHeardTicks;
    private int _closed;
    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    /// <summary>Any inbound frame is proof of life (liveness is otherwise TCP keepalive on raw links
    /// and the WebSocket close/Ping|Pong contract on WebSocket links).</summary>
    public void Heard(DateTimeOffset now) => Interlocked.Exchange(ref _lastHeardTicks, now.UtcTicks);

    public void Close()
    {
        // Exchange makes Close idempotent across threads. Only the first caller sees 0 and runs
        // OnClose, so transport teardown happens once even when two paths close the link at the
        // same time.
        if (Interlocked.Exchange(ref _closed, 1) == 0) OnClose();
    }
}
