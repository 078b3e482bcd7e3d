using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Remote;

namespace QuavaRix.Counters.Host;

/// <summary>The settings of the hub that serves the tills.</summary>
public sealed record CounterHubOptions
{
    /// <summary>This PC's QuavaRix version; a till must run the same one (<see cref="VersionCheck"/>).</summary>
    public required string AppVersion { get; init; }

    /// <summary>The database compatibility level this PC runs; compared before the app version.</summary>
    public int CompatLevel { get; init; } = V2Schema.CompatLevel;

    /// <summary>The installers this main counter shares with its tills; null shares none.</summary>
    public IMainCounterUpdates? Updates { get; init; }

    /// <summary>Only peers on the shop's own network (private and link-local addresses) are served.</summary>
    public bool ShopNetworkOnly { get; init; } = true;
}

/// <summary>
/// The heart of the main counter: the one place both listeners hand their tills to. It holds the
/// live links, the tills' open transactions, the pairing window, the replay cache and the turned-away
/// tills, and it tells the tills when the shop's data changed.
/// </summary>
public sealed class CounterHub : IDisposable
{
    /// <summary>How often idle links and transactions are looked for.</summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);
    /// <summary>The refused tills kept for the settings page.</summary>
    private const int RefusedKept = 20;

    private static readonly CounterHostLicence NoLicence = new(string.Empty, false, null, null);

    private readonly Func<CounterHostLicence?> _licence;
    private readonly IClock _clock;
    private readonly ConcurrentDictionary<string, HubLink> _links = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, HostTransaction> _transactions = new(StringComparer.Ordinal);
    private readonly List<RefusedTill> _refused = [];
    private readonly Lock _workGate = new();
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _work;
    private bool _stopping;
    private bool _started;
    private Timer? _sweep;
    private DateTimeOffset _commitsPrunedAt = DateTimeOffset.MinValue;
    private volatile string? _cloudNotice;

    public CounterHub(AgroDatabase database, CounterHubOptions options, Func<CounterHostLicence?> licence, IClock? clock = null)
    {
        Database = database;
        Options = options;
        _licence = licence;
        _clock = clock ?? SystemClock.Instance;
    }

    public AgroDatabase Database { get; }
    public CounterHubOptions Options { get; }
    public PairingWindow Pairing { get; } = new();
    internal ReplayCache Replays { get; } = new(LanProtocol.ReplayWindow);
    public DateTimeOffset Now => _clock.Now;

    /// <summary>Set while the shop runs on QuavaRix Cloud: tills are turned away with this text.</summary>
    public string? CloudNotice
    {
        get => _cloudNotice;
        set => _cloudNotice = value;
    }

    /// <summary>A till came, went, paired, was renamed, removed or refused. The settings page re-reads.</summary>
    public event EventHandler? CountersChanged;

    /// <summary>A till's write was committed into the shop's database.</summary>
    public event EventHandler<DatabaseCommitEventArgs>? RemoteCommitted;

    /// <summary>The licence as the operating counter knows it; a locked one when there is none.</summary>
    public CounterHostLicence Licence() => _licence() ?? NoLicence;

    /// <summary>The tills linked in right now.</summary>
    public IReadOnlyList<ConnectedTill> Connected =>
        [.. _links.Values
            .Where(l => l.Counter is not null && !l.IsClosed)
            .OrderBy(l => l.ConnectedAt)
            .Select(l => new ConnectedTill(l.Id, l.Counter!.CounterId, l.Counter.Name, l.Counter.Tag, l.Address,
                l.IsLegacy, l.AppVersion ?? string.Empty, l.ConnectedAt, l.LastHeard))];

    /// <summary>The tills recently turned away, the latest first.</summary>
    public IReadOnlyList<RefusedTill> Refused
    {
        get { lock (_refused) return [.. _refused]; }
    }

    public void Start()
    {
        Database.Committed += OnCommitted;
        _sweep = new Timer(_ => Sweep(), null, SweepInterval, SweepInterval);
        _started = true;
    }

    public async Task StopAsync()
    {
        lock (_workGate)
        {
            if (_stopping) return;
            _stopping = true;
            if (_work == 0) _drained.TrySetResult();
        }
        if (_sweep is not null) await _sweep.DisposeAsync().ConfigureAwait(false);
        if (_started) Database.Committed -= OnCommitted;

        // Transactions first: a request waiting for the write gate behind an idle one can then end.
        foreach (var txn in _transactions.Values) txn.Abandon();
        foreach (var link in _links.Values) link.Close();
        await _drained.Task.ConfigureAwait(false);
        foreach (var txn in _transactions.Values) txn.Abandon();
        await Task.WhenAll(_transactions.Values.Select(t => t.Finished)).ConfigureAwait(false);
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    // ------------------------------------------------------------------ work tracking

    /// <summary>False once the hub is stopping: the request is not started.</summary>
    internal bool TryStartWork()
    {
        lock (_workGate)
        {
            if (_stopping) return false;
            _work++;
            return true;
        }
    }

    internal void EndWork()
    {
        lock (_workGate)
        {
            if (--_work == 0 && _stopping) _drained.TrySetResult();
        }
    }

    // ------------------------------------------------------------------ links

    /// <summary>
    /// The peer's address as the settings page shows it; null, with the connection closed, for a peer
    /// outside the shop's network when only that is served.
    /// </summary>
    internal string? Admit(TcpClient client)
    {
        var remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
        if (Options.ShopNetworkOnly && !IsShopNetwork(remote))
        {
            client.Dispose();
            return null;
        }

        client.NoDelay = true;
        return remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4().ToString() : remote.ToString();
    }

    internal void Add(HubLink link) => _links[link.Id] = link;

    internal void Remove(HubLink link)
    {
        if (!_links.TryRemove(link.Id, out _)) return;
        // A transaction lives on the connection it was opened on; a commit already queued still runs first.
        foreach (var txn in _transactions.Values)
            if (ReferenceEquals(txn.Owner, link)) txn.Abandon();
        if (link.Counter is not null) RaiseCountersChanged();
    }

    /// <summary>A link has signed in as one of the paired tills.</summary>
    internal void Identified(HubLink link) => RaiseCountersChanged();

    /// <summary>Records when and where a till was last seen, off the listening task.</summary>
    internal void SeenLater(string counterId, string? address, string? appVersion)
    {
        if (!TryStartWork()) return;
        _ = Task.Run(() =>
        {
            try
            {
                Database.Write(s =>
                {
                    s.ChangedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "v2_counters" };
                    CounterRegistry.Seen(s, counterId, address, appVersion, Now);
                });
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* the last-seen time is only shown */ }
            finally { EndWork(); }
        });
    }

    public void RaiseCountersChanged()
    {
        try { CountersChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    // ------------------------------------------------------------------ seats

    public PairedCounter? FindByToken(string? token) =>
        string.IsNullOrEmpty(token)
            ? null
            : Database.Read(s => CounterRegistry.ByTokenHash(s, CounterRegistry.HashToken(token)));

    /// <summary>Null when one more till may pair; a machine already paired keeps its seat.</summary>
    public PairingRefusal? SeatForNew(string? machineId)
    {
        var licence = Licence();
        if (licence.Tills == 0) return SingleCounter();
        var active = Database.Read(s =>
            (Known: machineId is not null && CounterRegistry.ByMachine(s, machineId) is not null,
             Count: CounterRegistry.Active(s).Count));
        if (active.Known || licence.Tills is not { } seats || active.Count < seats) return null;
        return SeatsFull(seats);
    }

    /// <summary>Null when this paired till may work: its seat is within the licence's seats.</summary>
    public PairingRefusal? SeatFor(PairedCounter seat)
    {
        var licence = Licence();
        if (licence.Tills == 0) return SingleCounter();
        if (licence.Tills is not { } seats) return null;
        var index = Database.Read(s => CounterRegistry.SeatIndex(s, seat.CounterId));
        return index < seats ? null : SeatsFull(seats);
    }

    private static PairingRefusal SingleCounter() => new(LanErrors.SingleCounterLicence,
        "This shop's QuavaRix licence is for one counter. To add tills, upgrade the licence on the main counter.");

    private static PairingRefusal SeatsFull(int seats) => new(LanErrors.SeatLimitReached,
        $"This shop's licence includes {seats} till{(seats == 1 ? "" : "s")}, and all are in use. " +
        "On the main counter remove a till you no longer use (Settings → Counters), or add seats to the licence.");

    /// <summary>Pairs a till: a fresh token, and the seat it now holds.</summary>
    public (string Token, PairedCounter Seat) Grant(string protocol, string? machineId, string? name)
    {
        var token = CounterRegistry.NewToken();
        var seat = Database.Write(s =>
        {
            s.ChangedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "v2_counters" };
            return CounterRegistry.Grant(s, protocol, machineId, name, CounterRegistry.HashToken(token), Now);
        });
        RaiseCountersChanged();
        return (token, seat);
    }

    public void Rename(string counterId, string name, string? tag)
    {
        Database.Write(s =>
        {
            s.ChangedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "v2_counters" };
            CounterRegistry.Rename(s, counterId, name, tag);
        });
        RaiseCountersChanged();
    }

    /// <summary>Removes a till: it stops working at once, its seat is free.</summary>
    public bool Revoke(string counterId)
    {
        var revoked = Database.Write(s =>
        {
            s.ChangedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "v2_counters" };
            return CounterRegistry.Revoke(s, counterId, Now);
        });
        foreach (var link in _links.Values)
            if (link.Counter?.CounterId == counterId) link.Close();
        RaiseCountersChanged();
        return revoked;
    }

    /// <summary>Keeps a till that was turned away, for the settings page; a repeat knock counts up.</summary>
    internal void RecordRefusal(string address, string? name, string? machineId, string? appVersion,
        string code, string message, bool legacy)
    {
        lock (_refused)
        {
            var at = _refused.FindIndex(r => r.Address == address && r.MachineId == (machineId ?? string.Empty));
            var times = at >= 0 ? _refused[at].Times + 1 : 1;
            if (at >= 0) _refused.RemoveAt(at);
            _refused.Insert(0, new RefusedTill(Now, address, name ?? string.Empty, machineId ?? string.Empty,
                appVersion ?? string.Empty, code, message, times, legacy));
            if (_refused.Count > RefusedKept) _refused.RemoveAt(_refused.Count - 1);
        }
        RaiseCountersChanged();
    }

    // ------------------------------------------------------------------ transactions

    internal HostTransaction? Transaction(string? txnId) =>
        txnId is not null && _transactions.TryGetValue(txnId, out var txn) && !txn.IsFinished ? txn : null;

    /// <summary>Opens a till's transaction. One per till: one it left idle on this link is snatched.</summary>
    internal async Task<HostTransaction> BeginAsync(HubLink link)
    {
        var counterId = link.Counter?.CounterId
            ?? throw new MainCounterRefusedException(LanErrors.HandshakeRequired, "This till has not signed in to the main counter yet. Nothing was done.");
        foreach (var old in _transactions.Values)
            if (ReferenceEquals(old.Owner, link) && !old.IsBusy) old.Abandon();

        var txn = await HostTransaction.BeginAsync(Database, Guid.NewGuid().ToString("N"), link, counterId, () => Now)
            .ConfigureAwait(false);
        _transactions[txn.Id] = txn;
        _ = txn.Finished.ContinueWith(_ => _transactions.TryRemove(txn.Id, out HostTransaction? _), TaskScheduler.Default);
        return txn;
    }

    /// <summary>Refuses ATTACH, DETACH and VACUUM from a till.</summary>
    internal static void RefuseMainCounterOnly(SqlStatement statement)
    {
        if (SqlTargets.IsMainCounterOnly(statement.Sql)) throw new MainCounterOnlyException();
    }

    /// <summary>
    /// Runs a till's write statements in its transaction: the rows changed, or with
    /// <paramref name="insert"/> the last row id. A business-table row a till inserted is noted as its own.
    /// </summary>
    internal static object RunWrite(DbSession session, IReadOnlyList<SqlStatement> statements, bool insert,
        ICollection<(string Table, long Id)> origins)
    {
        foreach (var statement in statements) RefuseMainCounterOnly(statement);
        var changes = 0;
        foreach (var statement in statements)
        {
            var (kind, table) = SqlTargets.Of(statement.Sql);
            var changed = StatementRunner.Execute(session, [statement]);
            changes += changed;
            if (table is not null) session.ChangedTables?.Add(table);
            if (kind == SqlTargets.Kind.Insert && changed == 1 && SqlTargets.IsBusiness(table))
                origins.Add((table!, StatementRunner.LastInsertRowId(session)));
        }
        // Boxed as the answer reads it back: a long row id, an int count.
        return insert ? StatementRunner.LastInsertRowId(session) : (object)changes;
    }

    // ------------------------------------------------------------------ changes and upkeep

    /// <summary>Something was saved: every other till hears which tables; a till's save is announced.</summary>
    private void OnCommitted(object? sender, DatabaseCommitEventArgs e)
    {
        var origin = e.Origin;
        var fromTill = origin is not null && origin != CounterIdentity.MainId;
        // The registry's own bookkeeping is no news to a till.
        if (e.Tables is null || e.Tables.Any(SqlTargets.IsBusiness))
        {
            foreach (var link in _links.Values)
                if (link.Counter is { } counter && !link.IsClosed && counter.CounterId != origin)
                    link.PushChanged(e.Tables!);
        }
        if (fromTill)
        {
            try { RemoteCommitted?.Invoke(this, e); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
    }

    private void Sweep()
    {
        if (!TryStartWork()) return;
        try
        {
            var now = Now;
            // A v2 till pings every few seconds; one silent this long is gone.
            foreach (var link in _links.Values)
                if (!link.IsLegacy && now - link.LastHeard > LanProtocol.ConnectionIdleTimeout) link.Close();
            // An idle transaction holds the shop's one writer: it is rolled back.
            foreach (var txn in _transactions.Values)
                if (!txn.IsBusy && now - txn.LastActivity > LanProtocol.TransactionIdleTimeout) txn.Abandon();
            Replays.Prune(now);
            if (now - _commitsPrunedAt > TimeSpan.FromHours(1))
            {
                _commitsPrunedAt = now;
                Database.Write(s =>
                {
                    s.ChangedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "v2_counter_commits" };
                    return CounterRegistry.PruneCommits(s, now);
                });
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* tried again on the next sweep */ }
        finally { EndWork(); }
    }

    /// <summary>Private, link-local and loopback addresses: the shop's own network.</summary>
    public static bool IsShopNetwork(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }
        return address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal;
    }
}
