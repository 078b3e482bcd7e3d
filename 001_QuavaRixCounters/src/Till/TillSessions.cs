/*
 * Declares the data a till connection carries: an immutable session description, client timing
 * options whose defaults mostly come from LanProtocol, and event arguments that list changed table
 * names.
 */
using System.Text.Json;

using QuavaRix.Data;

namespace QuavaRix.Counters.Till;

/// <summary>
/// As a positional record it compares equal field by field; callers may omit MainEngine, which then
/// stays DbEngineKind.None.
/// </summary>
public sealed record TillSession(string CounterId,
                                 string Tag,
                                 string Name,
                                 string ShopName,
                                 bool LicenceUnlocked,
                                 string Product,
                                 int? SeatLimit,
                                 string MainAppVersion,
                                 DbEngineKind MainEngine = DbEngineKind.None);

public sealed record TillClientOptions
{
    public TimeSpan ConnectTimeout { get; init; } = LanProtocol.ConnectTimeout;
    public TimeSpan RequestTimeout { get; init; } = LanProtocol.RequestTimeout;
    public TimeSpan HeartbeatInterval { get; init; } = LanProtocol.HeartbeatInterval;
    public TimeSpan ReconnectInterval { get; init; } = LanProtocol.ReconnectInterval;
    /// <summary>
    /// Unlike the other timings, this default is fixed here at thirty seconds rather than taken
    /// from LanProtocol.
    /// </summary>
    public TimeSpan CommitRecovery { get; init; } = TimeSpan.FromSeconds(30);
    public bool BindLikeSqlite { get; init; } = true;
}

public sealed class TablesChangedEventArgs : EventArgs
{
    public TablesChangedEventArgs(IReadOnlyList<string> tables) { Tables = tables; }
    public IReadOnlyList<string> Tables { get; }
}
