using System.Text.Json;
using System.Text.Json.Nodes;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using QuavaRix.Counters.Wire;
using Column = QuavaRix.Data.SchemaInfo.Column;
using ForeignKey = QuavaRix.Data.SchemaInfo.ForeignKey;
using Index = QuavaRix.Data.SchemaInfo.Index;

namespace QuavaRix.Counters.Till;

/// <summary>
/// One secondary counter's connection to the main counter. It opens and holds one
/// secure connection, registers the counter, follows the main counter's table-change
/// messages, and answers the data-access contract the rest of the software uses — so a
/// secondary counter's storage is literally this class.
///
/// <para>
/// <b>Statement by statement, by design.</b> Queries and commands are one remote call
/// each, executed in order on the main counter.
/// </para>
///
/// <para>
/// Catalogue questions are asked of the main counter each time; inside a transaction
/// they are asked on that transaction's connection.
/// </para>
///
/// <para>
/// A transaction keeps the connection it was opened on for all its calls.
/// </para>
/// </summary>
public sealed class TillClient : IRemoteDatabase
{
    private readonly TillConnection _connection;
    private readonly TillClientOptions _options;
    private readonly AutocommitReads _reads;

    private TillChannel? _channel;
    private Timer? _heartbeat;
    private Timer? _retry;
    private readonly SemaphoreSlim _connecting = new(1, 1);
    private volatile bool _wanted;
    private int _writeSeq;

    /// <param name="connection">The authorised connection this counter negotiated.</param>
    /// <param name="options">Timings; defaults when omitted.</param>
    public TillClient(TillConnection connection, TillClientOptions? options = null)
    {
        _connection = connection;
        _options = options ?? new TillClientOptions();
        _reads = new AutocommitReads(this);
    }

    /// <summary>How this counter is shown — "the main counter at 192.168.1.50".</summary>
    public string Description => "main counter at " + _connection.Host;

    /// <summary>The connection this counter negotiated in the pairing join.</summary>
    public TillConnection Connection => _connection;

    /// <summary>
    /// The main counter's answer at the last handshake or licence refresh: the counter's
    /// identity, the shop name, the licence state and the engine the main counter's
    /// database runs on.
    /// </summary>
    public TillSession? Session { get; private set; }

    /// <summary>Whether the connection is open right now.</summary>
    public bool IsConnected
    {
        get { var c = _channel; return c is not null && !c.IsClosed; }
    }

    /// <summary>Raised (on a background thread) when the main counter saved a table.</summary>
    public event EventHandler<TablesChangedEventArgs>? Changed;

    /// <summary>Raised (on a background thread) when the connection closes.</summary>
    public event EventHandler<string>? Disconnected;

    /// <summary>Raised after the connection recovers.</summary>
    public event EventHandler? Reconnected;

    /// <summary>
    /// Open the connection and announce this counter, returning the main counter's answer
    /// (<see cref="TillSession"/>). Call once at start-up, before anything uses the
    /// storage. Throws if the main counter is not running. After a successful
    /// connect the client keeps its connection alive, notices a lost connection in the
    /// background and reconnects when the main counter is reachable again.
    /// </summary>
    public async Task<TillSession> ConnectAsync(CancellationToken ct = default)
    {
        _wanted = true;
        await EnsureChannelAsync(ct).ConfigureAwait(false);
        return Session!;
    }

    private async Task<TillChannel> EnsureChannelAsync(CancellationToken ct = default)
    {
        var channel = _channel;
        if (channel is not null && !channel.IsClosed) return channel;
        await _connecting.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-checked under the lock: a caller that waited behind another connect finds the
            // channel that connect opened and returns it instead of opening a second one.
            if (_channel is not null && !_channel.IsClosed) return _channel;
            channel = await TillChannel.OpenAsync(_connection.Host, _connection.Port,
                _connection.Fingerprint, _options.ConnectTimeout, OnPush, OnClosed, ct)
                .ConfigureAwait(false);
            // If the handshake fails or is refused, the new channel is disposed before rethrowing,
            // so a half-opened connection is never stored in _channel and never gets a heartbeat.
            try
            {
                var hello = await channel.RequestAsync("handshake", new JsonObject
                {
                    ["token"] = _connection.Token,
                    ["protocol"] = 1,
                    ["app_version"] = _connection.AppVersion,
                    ["compat"] = _connection.CompatLevel,
                    ["machine_id"] = _connection.MachineId,
                }, _options.RequestTimeout, ct).ConfigureAwait(false);
                Session = ReadSession(hello);
            }
            catch
            {
                await channel.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            // _channel is set only after the handshake succeeded, so OnClosed ignores channels
            // that never became current.
            _channel = channel;
            // The heartbeat timer is created once, on the first successful connect, and kept
            // across reconnects; each tick pings whatever channel is current at that moment.
            _heartbeat ??= new Timer(static self => _ = ((TillClient)self!).HeartbeatAsync(),
                this, _options.HeartbeatInterval, _options.HeartbeatInterval);
            return channel;
        }
        finally { _connecting.Release(); }
    }

    /// <summary>
    /// Ask the main counter for its current licence answer and record it in the session:
    /// the shop name and whether the licence is unlocked
    /// (<see cref="TillSession.LicenceUnlocked"/>) are re-read from the answer.
    /// </summary>
    public async Task<TillSession> RefreshLicenceAsync()
    {
        var answer = await RequestAsync("licence", new JsonObject()).ConfigureAwait(false);
        var previous = Session!;
        Session = previous with
        {
            ShopName = answer.TryGetProperty("shop", out var shop)
                ? shop.GetString() ?? previous.ShopName : previous.ShopName,
            LicenceUnlocked = answer.TryGetProperty("unlocked", out var unlocked)
                && unlocked.ValueKind == JsonValueKind.True,
        };
        return Session;
    }

    private static TillSession ReadSession(JsonElement hello)
    {
        // The licence block is optional. When it is absent, licence stays default (Undefined), and
        // every read below is guarded by the Object check, which yields locked, no product and no
        // seat limit.
        var licence = hello.TryGetProperty("licence", out var licenceElement)
            ? licenceElement : default;
        // counter_id, tag and name are required. If one is missing, GetProperty throws, and
        // EnsureChannelAsync then disposes the channel.
        var counterId = hello.GetProperty("counter_id").GetString()!;
        var tag = hello.GetProperty("tag").GetString()!;
        var name = hello.GetProperty("name").GetString()!;
        var shop = hello.TryGetProperty("shop", out var shopElement)
            ? shopElement.GetString() ?? string.Empty : string.Empty;
        var unlocked = licence.ValueKind == JsonValueKind.Object
            && licence.TryGetProperty("unlocked", out var unlockedElement)
            && unlockedElement.ValueKind == JsonValueKind.True;
        var product = licence.ValueKind == JsonValueKind.Object
            && licence.TryGetProperty("product", out var productElement)
            && productElement.ValueKind == JsonValueKind.String
            ? productElement.GetString() : null;
        int? seatLimit = licence.ValueKind == JsonValueKind.Object
            && licence.TryGetProperty("seat_limit", out var limitElement)
            && limitElement.ValueKind == JsonValueKind.Number
            ? limitElement.GetInt32() : null;
        var appVersion = hello.TryGetProperty("app_version", out var versionElement)
            ? versionElement.GetString() ?? string.Empty : string.Empty;
        // Only the exact string "postgresql" selects PostgreSQL; a missing or any other engine
        // value falls back to SQLite.
        var engine = hello.TryGetProperty("engine", out var engineElement)
            && engineElement.GetString() == "postgresql"
            ? DbEngineKind.PostgreSql : DbEngineKind.Sqlite;
        return new TillSession(counterId, tag, name, shop, unlocked, product, seatLimit,
            appVersion, engine);
    }

    private void OnPush(JsonElement push)
    {
        // Any push other than "changed" is ignored. A push with no "push" property throws from
        // GetProperty.
        if (push.GetProperty("push").GetString() != "changed") return;
        // A null table list means the main counter named no tables; subscribers cannot tell from
        // it which tables changed.
        IReadOnlyList<string>? tables = push.TryGetProperty("tables", out var tablesElement)
            && tablesElement.ValueKind == JsonValueKind.Array
            ? tablesElement.EnumerateArray().Select(e => e.GetString()!).ToList() : null;
        // Subscribers run on the channel's receive path, so their exceptions are caught to keep
        // the link reading.
        try { Changed?.Invoke(this, new TablesChangedEventArgs(tables)); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* a faulting subscriber must not kill the connection */ }
    }

    private void OnClosed(TillChannel channel, string reason)
    {
        // A close from a channel that is no longer current, such as one replaced by a reconnect or
        // cleared by DisposeAsync, raises no event and schedules no retry.
        if (!ReferenceEquals(channel, _channel)) return;
        try { Disconnected?.Invoke(this, reason); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        ScheduleRetry();
    }

    private void ScheduleRetry()
    {
        // At most one retry timer runs at a time, and none runs after DisposeAsync has cleared
        // _wanted.
        if (!_wanted || _retry is not null) return;
        _retry = new Timer(static async state =>
        {
            var self = (TillClient)state!;
            // A tick that finds the client disposed or already reconnected stops the timer instead
            // of connecting again.
            if (!self._wanted || self.IsConnected) { self.StopRetry(); return; }
            try
            {
                await self.EnsureChannelAsync().ConfigureAwait(false);
                // The timer is stopped before Reconnected is raised, so a subscriber that throws
                // does not keep it running.
                self.StopRetry();
                self.Reconnected?.Invoke(self, EventArgs.Empty);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // not back yet — retry later
            }
        }, this, _options.ReconnectInterval, _options.ReconnectInterval);
    }

    /// <summary>
    /// Interlocked.Exchange ensures that only one caller disposes the timer when a tick and
    /// DisposeAsync race; after this ScheduleRetry may create a new timer.
    /// </summary>
    private void StopRetry() { Interlocked.Exchange(ref _retry, null)?.Dispose(); }

    private async Task HeartbeatAsync()
    {
        var channel = _channel;
        if (channel is null || channel.IsClosed) return;
        try
        {
            await channel.RequestAsync("ping", new JsonObject(), _options.RequestTimeout)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is MainCounterUnavailableException
            or MainCounterRefusedException or ObjectDisposedException)
        {
            // the closed callback schedules the reconnect
        }
    }

    // ---- statement execution ---------------------------------------------

    internal async Task<JsonElement> RequestAsync(string op, JsonObject body,
        TillChannel? on = null)
    {
        // When a channel is passed in, it is used even if it has closed. A transaction must never
        // continue on a fresh connection that does not hold its txn.
        var channel = on ?? await EnsureChannelAsync().ConfigureAwait(false);
        return await channel.RequestAsync(op, body, _options.RequestTimeout).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the calling thread on the remote answer. ConfigureAwait(false) means completion does
    /// not need the caller's synchronization context, so a caller on a UI thread cannot deadlock
    /// against its own continuation.
    /// </summary>
    private static T Wait<T>(Task<T> task) => task.ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>The main counter's engine, from the handshake answer.</summary>
    public DbEngineKind Engine => Session?.MainEngine ?? DbEngineKind.Sqlite;

    /// <summary>
    /// Whether this counter binds parameters the way SQLite expects: when the options
    /// ask for it, or when the main counter runs SQLite.
    /// </summary>
    public bool BindsLikeSqlite => _options.BindLikeSqlite || Engine == DbEngineKind.Sqlite;

    /// <summary>
    /// The connection's SQL reads outside a transaction. Each query is one remote call,
    /// executed on the main counter.
    /// </summary>
    public IStatementExecutor Reads => _reads;

    /// <summary>One catalogue question of the main database.</summary>
    internal JsonElement Catalog(string call, string? table = null, long? value = null,
        string? txn = null, TillChannel? channel = null)
    {
        var body = new JsonObject { ["call"] = call };
        if (table is not null) body["table"] = table;
        if (value is not null) body["value"] = value.Value;
        if (txn is not null) body["txn"] = txn;
        return Wait(RequestAsync("schema", body, channel));
    }

    /// <summary>
    /// Open a transaction on the main counter. It runs all its calls on the connection it
    /// was opened on. If the main counter is not reachable, this throws.
    /// </summary>
    public IRemoteWrite BeginWrite()
    {
        // The channel is fixed here, and every later call of this transaction is pinned to it.
        var channel = Wait(EnsureChannelAsync());
        var began = Wait(RequestAsync("begin", new JsonObject(), channel));
        var txn = began.GetProperty("txn").GetString()!;
        return new RemoteWrite(this, channel, txn);
    }

    /// <summary>The next idempotency key for a command over the open connection.</summary>
    internal string NextKey(string txn) => txn + "-" + Interlocked.Increment(ref _writeSeq)
        .ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // _wanted is cleared first so that an OnClosed raised by the dispose below does not
        // schedule a new retry.
        _wanted = false;
        StopRetry();
        _heartbeat?.Dispose();
        if (_channel is { } channel)
        {
            // _channel is cleared before disposing so the resulting close callback fails the
            // ReferenceEquals check in OnClosed.
            _channel = null;
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null for any IRemoteWrite this client did not create.
    /// </summary>
    internal static string? TransactionOf(IRemoteWrite write) =>
        (write as RemoteWrite)?.Id;

    private sealed class AutocommitReads : RemoteCatalog, IStatementExecutor
    {
        private readonly TillClient _client;
        public AutocommitReads(TillClient client) { _client = client; }

        protected override JsonElement Ask(string call, string? table, long? value) =>
            _client.Catalog(call, table, value);

        public SqlRows Query(SqlStatement statement) => WireValues.ReadRows(Wait(
            _client.RequestAsync("query", new JsonObject { ["statement"] = WireValues.Statement(statement) })));
        public object? Scalar(SqlStatement statement) => WireValues.FromElement(Wait(
            _client.RequestAsync("scalar", new JsonObject { ["statement"] = WireValues.Statement(statement) }))
            .GetProperty("value"));
        /// <summary>
        /// Writes outside a transaction are refused here rather than sent as autocommit calls.
        /// </summary>
        public int Execute(IReadOnlyList<SqlStatement> statements) =>
            throw new InvalidOperationException("This statement changes data and must run inside AgroDatabase.Write.");
        public long Insert(IReadOnlyList<SqlStatement> statements) =>
            throw new InvalidOperationException("This statement changes data and must run inside AgroDatabase.Write.");
    }

    private abstract class RemoteCatalog : IRemoteCatalog
    {
        protected abstract JsonElement Ask(string call, string? table, long? value);

        private static List<string> Strings(JsonElement array) =>
            array.EnumerateArray().Select(e => e.GetString() ?? string.Empty).ToList();

        public IReadOnlyList<string> Tables(bool inCreationOrder) =>
            Strings(Ask(inCreationOrder ? "tables_created" : "tables", null, null).GetProperty("tables"));
        public bool TableExists(string table) =>
            Ask("exists", table, null).GetProperty("exists").GetBoolean();
        public IReadOnlyList<Column> Columns(string table) =>
            Ask("columns", table, null).GetProperty("columns").EnumerateArray().Select(c => new Column(
                Name: c.GetProperty("name").GetString()!,
                DeclaredType: c.GetProperty("type").GetString() ?? string.Empty,
                NotNull: c.GetProperty("notnull").GetBoolean(),
                DefaultValue: c.GetProperty("default").ValueKind == JsonValueKind.String
                    ? c.GetProperty("default").GetString() : null,
                PrimaryKeyIndex: c.GetProperty("pk").GetInt32())).ToList();
        public IReadOnlyList<ForeignKey> ForeignKeys(string table) =>
            Ask("foreign_keys", table, null).GetProperty("keys").EnumerateArray().Select(k => new ForeignKey(
                Table: k.GetProperty("table").GetString()!,
                From: Strings(k.GetProperty("from")),
                To: k.GetProperty("to").EnumerateArray()
                    .Select(t => t.ValueKind == JsonValueKind.String ? t.GetString() : null).ToList()!,
                OnUpdate: k.GetProperty("on_update").GetString()!,
                OnDelete: k.GetProperty("on_delete").GetString()!)).ToList();
        public IReadOnlyList<Index> Indexes(string table) =>
            Ask("indexes", table, null).GetProperty("indexes").EnumerateArray().Select(i => new Index(
                Name: i.GetProperty("name").GetString()!,
                Unique: i.GetProperty("unique").GetBoolean(),
                Origin: i.GetProperty("origin").GetString()!,
                Columns: Strings(i.GetProperty("columns")))).ToList();
        public IReadOnlyDictionary<string, bool> Autoincrement() =>
            Ask("autoincrement", null, null).GetProperty("tables").EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.GetBoolean(), StringComparer.Ordinal);
        public long UserVersion() =>
            Ask("user_version", null, null).GetProperty("value").GetInt64();
        /// <summary>
        /// Outside a transaction this changes the version in autocommit; inside one, it runs on the
        /// transaction.
        /// </summary>
        public void SetUserVersion(long version) =>
            Ask("set_user_version", null, version);
        public void DeferForeignKeys() => Ask("defer_foreign_keys", null, null);
    }

    private sealed class RemoteWrite : RemoteCatalog, IRemoteWrite
    {
        private readonly TillClient _client;
        private readonly TillChannel _channel;
        private readonly string _txn;
        private bool _done;

        public RemoteWrite(TillClient client, TillChannel channel, string txn)
        { _client = client; _channel = channel; _txn = txn; }

        protected override JsonElement Ask(string call, string? table, long? value) =>
            _client.Catalog(call, table, value, _txn, _channel);

        public string Id => _txn;

        public SqlRows Query(SqlStatement statement) => WireValues.ReadRows(Wait(
            _client.RequestAsync("query", new JsonObject
            { ["txn"] = _txn, ["statement"] = WireValues.Statement(statement) }, _channel)));
        public object? Scalar(SqlStatement statement) => WireValues.FromElement(Wait(
            _client.RequestAsync("scalar", new JsonObject
            { ["txn"] = _txn, ["statement"] = WireValues.Statement(statement) }, _channel))
            .GetProperty("value"));
        public int Execute(IReadOnlyList<SqlStatement> statements) =>
            Wait(_client.RequestAsync("execute", Write(statements), _channel))
                .GetProperty("changes").GetInt32();
        public long Insert(IReadOnlyList<SqlStatement> statements) =>
            Wait(_client.RequestAsync("insert", Write(statements), _channel))
                .GetProperty("rowid").GetInt64();

        /// <summary>
        /// Every Execute or Insert gets a fresh key, so a retried send of the same call object is
        /// not deduplicated; only a resend of this exact body would be.
        /// </summary>
        private JsonObject Write(IReadOnlyList<SqlStatement> statements) => new()
        {
            ["txn"] = _txn, ["key"] = _client.NextKey(_txn), ["statements"] = WireValues.Statements(statements),
        };

        /// <summary>
        /// Commit, on the connection the write ran on. If that connection is lost before the
        /// answer, the same commit is asked again over a fresh one until CommitRecovery runs out:
        /// the main counter answers it from its record of the commit, so nothing is saved twice.
        /// </summary>
        public void Commit(bool appendedOutbox)
        {
            _done = true;
            JsonObject Body() => new() { ["txn"] = _txn, ["key"] = "commit-" + _txn, ["outbox"] = appendedOutbox };
            try
            {
                Wait(_client.RequestAsync("commit", Body(), _channel));
                return;
            }
            catch (MainCounterUnavailableException) { }

            var until = DateTime.UtcNow + _client._options.CommitRecovery;
            while (DateTime.UtcNow < until)
            {
                try
                {
                    Wait(_client.RequestAsync("commit", Body()));
                    return;
                }
                catch (Exception ex) when (ex is MainCounterUnavailableException
                    || (ex is MainCounterRefusedException refused && refused.Code == LanErrors.RetryInFlight))
                {
                    // Not back yet, or the first attempt is still being saved there: ask again shortly.
                    Thread.Sleep(_client._options.ReconnectInterval);
                }
            }
            throw new RemoteOutcomeUnknownException();
        }

        /// <summary>
        /// Undo the write, on the connection it ran on — asking the main counter from
        /// another connection would block behind this very write. A no-op once finished.
        /// </summary>
        public void Rollback()
        {
            // _done is set before the request is sent, so a rollback that throws is not attempted
            // again by Dispose.
            if (_done) return;
            _done = true;
            // If the channel has closed, no request is sent; the main counter is left to drop the
            // transaction with the connection.
            if (!_channel.IsClosed) Wait(_client.RequestAsync("rollback", new JsonObject { ["txn"] = _txn }, _channel));
        }

        public void Dispose()
        {
            // When the channel is closed, _done is left false, yet there is nothing left to send
            // on it.
            if (_done || _channel.IsClosed) return;
            _done = true;
            // The rollback is sent without waiting; a failure is observed and dropped.
            _ = _client.RequestAsync("rollback", new JsonObject { ["txn"] = _txn }, _channel)
                .ContinueWith(t => _ = t.Exception, TaskScheduler.Default);
        }
    }
}
