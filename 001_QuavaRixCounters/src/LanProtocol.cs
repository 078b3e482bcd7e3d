// Shared constants for the LAN path between the main counter and its tills.
// Kept in one place so the management socket, the discovery beacon and the
// till-side client cannot drift out of agreement about ports or sizes.
using System;

namespace QuavaRix.Counters;

public static class LanProtocol
{
    public const int Version = 1;
    /// <summary>
    /// The v2, discovery and legacy ports sit next to each other (8422, 8421, 8420); a change here
    /// must be matched on every till.
    /// </summary>
    public const int Port = 8422;
    public const int DiscoveryPort = 8421;
    public const int LegacyPort = 8420;
    public const int LegacyVersion = 2;
    public const string ServerName = "quavarix-main-counter";

    // This limit stops a corrupted length header from sending the reader off
    // to allocate without bound.
    public const int MaxFrameBytes = 128 * 1024 * 1024;

    // Wrong pairing codes allowed before the open code is thrown away.
    public const int PairingAttempts = 5;

    /// <summary>
    /// These timeouts depend on each other: a heartbeat every 12 seconds keeps a live connection
    /// well inside the 40-second idle limit, so only a dead peer reaches it.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(6);
    // Bounds a single round trip; one that goes unanswered forces a reconnect.
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    // Bounds a transaction by how long it has been silent, so a card payment
    // can take the time it needs while a dead transaction still ends.
    public static readonly TimeSpan TransactionIdleTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(5);

    // Dead-peer detection: a connection that stays silent this long is dropped.
    public static readonly TimeSpan ConnectionIdleTimeout = TimeSpan.FromSeconds(40);

    /// <summary>
    /// Messages stamped further than this from the receiver's clock are treated as replays.
    /// </summary>
    public static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan BeaconInterval = TimeSpan.FromSeconds(2);

    // A pairing code is valid for this long.
    public static readonly TimeSpan PairingCodeLifetime = TimeSpan.FromMinutes(10);

    // How long the legacy listener stays up after its last client leaves.
    public static readonly TimeSpan LegacyIdleOff = TimeSpan.FromDays(30);
}
