/*
 * Lets tills find a main counter on the LAN over UDP. On the main counter, a DiscoveryBeacon sends
 * the JSON built by Payload on a timer. On a till, ListenAsync binds a UDP socket, turns each
 * datagram into a FoundMainCounter through Parse, and keeps one entry per sender address until the
 * time runs out. ShopAddresses lists this machine's own IPv4 addresses that CounterHub accepts as
 * shop-network addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Counters.Host;

namespace QuavaRix.Counters;

/// <summary>One main counter heard on the LAN.</summary>
public sealed record FoundMainCounter(string Address, string ShopName, int LegacyProtocol, int? V2Port, string? Fingerprint)
{
    /// <summary>
    /// True only when the beacon had a "v2" object with a numeric port; Fingerprint can still be
    /// null.
    /// </summary>
    public bool IsV2 => V2Port is not null;
}

public static class Discovery
{
    /// <summary>Where the beacon goes by default: every PC on the shop's network, on the discovery port.</summary>
    public static readonly IPEndPoint Broadcast = new(IPAddress.Broadcast, LanProtocol.DiscoveryPort);

    /// <summary>
    /// Parse reads these same keys back: the "main-counter" marker, protocol 2, the shop name, the
    /// legacy port, and a nested v2 object holding port and fingerprint.
    /// </summary>
    public static byte[] Payload(string shopName, int v2Port, string fingerprint, int legacyPort = 8420) =>
        System.Text.Encoding.UTF8.GetBytes(new JsonObject
        {
            ["quavarix"] = "main-counter",
            ["protocol"] = 2,
            ["shop"] = shopName,
            ["port"] = legacyPort,
            ["v2"] = new JsonObject { ["port"] = v2Port, ["fp"] = fingerprint },
        }.ToJsonString());

    public static FoundMainCounter? Parse(byte[] packet, string address)
    {
        try
        {
            // Bytes that are not valid JSON throw JsonException, which the catch below turns into
            // null, so stray traffic on the port is ignored.
            using var doc = JsonDocument.Parse(packet);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("quavarix", out var marker) || marker.GetString() != "main-counter")
                return null;

            var shop = root.TryGetProperty("shop", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() : null;
            // A beacon without a numeric protocol field reads as protocol 0.
            var protocol = root.TryGetProperty("protocol", out var p) && p.ValueKind == JsonValueKind.Number
                ? p.GetInt32() : 0;
            int? v2Port = null;
            string? fp = null;
            if (root.TryGetProperty("v2", out var v2) && v2.ValueKind == JsonValueKind.Object)
            {
                v2Port = v2.TryGetProperty("port", out var port) && port.ValueKind == JsonValueKind.Number
                    ? port.GetInt32() : null;
                fp = v2.TryGetProperty("fp", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
            }
            // Example: a beacon with the marker but no shop field is listed under the name
            // "QuavaRix".
            return new FoundMainCounter(address, shop ?? "QuavaRix", protocol, v2Port, fp);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Listen for beacons until <paramref name="duration"/> passes or <paramref name="ct"/> is
    /// cancelled, deduping by address.
    /// </summary>
    public static async Task<IReadOnlyList<FoundMainCounter>> ListenAsync(
        TimeSpan duration, IPEndPoint? bind = null, IProgress<FoundMainCounter>? found = null, CancellationToken ct = default)
    {
        // Keyed by sender address, so a main counter that beacons many times during the listen is
        // kept once, and the first packet from it wins.
        var result = new Dictionary<string, FoundMainCounter>(StringComparer.Ordinal);
        UdpClient udp;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // With no bind given, listens on port 8421 on every interface; ReuseAddress is set
            // before Bind so another listener on the same port does not block this one.
            udp.Client.Bind(bind ?? new IPEndPoint(IPAddress.Any, 8421));
        }
        catch (SocketException)
        {
            return []; // Port taken or no usable interface: nothing found.
        }

        using (udp)
        {
            // Linked to the caller's token, so the loop stops at whichever comes first, the
            // duration or the caller's cancellation.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(duration);
            while (!timeout.IsCancellationRequested)
            {
                UdpReceiveResult packet;
                try
                {
                    packet = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    // Cancellation arrives as an exception from ReceiveAsync; leaving the loop
                    // still returns everything heard so far.
                    break;
                }
                // IPv4 addresses mapped into IPv6 are converted back to plain IPv4, so the same PC
                // always produces the same dictionary key.
                var source = packet.RemoteEndPoint.Address.IsIPv4MappedToIPv6
                    ? packet.RemoteEndPoint.Address.MapToIPv4() : packet.RemoteEndPoint.Address;
                var counter = Parse(packet.Buffer, source.ToString());
                if (counter is not null && result.TryAdd(counter.Address, counter))
                    found?.Report(counter);
            }
        }

        // Sorted by shop name ignoring case, then by address, so the list does not depend on which
        // beacon arrived first.
        return [.. result.Values.OrderBy(m => m.ShopName, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Address, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Every IPv4 shop-network address on this machine's interfaces that are up and neither
    /// loopback nor a tunnel.
    /// </summary>
    public static IReadOnlyList<string> ShopAddresses()
    {
        try
        {
            // Distinct removes an address that shows up more than once among the interfaces.
            return [.. NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && CounterHub.IsShopNetwork(a) && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString()).Distinct()];
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }
}

/// <summary>
/// Broadcasts one datagram at a fixed interval on UDP 8421 so tills can find the counter without a
/// hand-typed address.
/// </summary>
public sealed class DiscoveryBeacon : IDisposable
{
    private readonly Func<byte[]> _payload;
    private readonly IPEndPoint _target;
    private readonly UdpClient? _udp;
    private readonly Timer? _timer;

    public DiscoveryBeacon(Func<byte[]> payload, IPEndPoint? target = null, TimeSpan? interval = null)
    {
        _payload = payload;
        // With no target given, sends to the broadcast address on port 8421.
        _target = target ?? new IPEndPoint(IPAddress.Broadcast, 8421);
        try
        {
            _udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            // A due time of zero sends the first beacon at once, then one every interval. If
            // creating the socket throws, the timer is never created.
            _timer = new Timer(_ => Send(), null, TimeSpan.Zero, interval ?? LanProtocol.BeaconInterval);
        }
        catch (SocketException)
        {
            // IsRunning then reports false, and Dispose has no timer to stop.
            _udp = null; // No usable interface: the beacon stays off.
        }
    }

    public bool IsRunning => _udp is not null;

    private void Send()
    {
        try
        {
            // The payload delegate is called on every tick, so a change such as a new shop name
            // goes out with the next beacon.
            var bytes = _payload();
            // Send errors are swallowed so a failed tick does not fault the timer callback; the
            // next tick tries again.
            _udp?.Send(bytes, bytes.Length, _target);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        if (_timer is not null)
        {
            using var wait = new ManualResetEvent(false);
            // Dispose(WaitHandle) signals once any running callbacks finish, and waiting here
            // keeps Send from using the socket after it is disposed on the next line.
            if (_timer.Dispose(wait)) wait.WaitOne();
        }
        _udp?.Dispose();
    }
}
