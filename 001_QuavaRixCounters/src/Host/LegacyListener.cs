/*
 * Serves version 2.0 counter clients over raw TCP, one JSON object per line. An accept loop hands
 * each socket to ServeAsync, which reads lines, parses them and passes each object to HandleAsync.
 * HandleAsync claims a busy slot from the hub, answers retried writes from the replay cache, and
 * otherwise runs DispatchAsync on the thread pool. There, handshake identifies the link, pair
 * issues a token, and every other operation needs an identified counter before it runs SQLite
 * statements, either alone or inside a hub transaction. Replies are built as writer callbacks and
 * queued on the link, whose semaphore allows one socket write at a time.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Counters.Host;

/// <summary>
/// QuavaRix Multi-Counter clients (version 2.0), on <see cref="CounterHub.LegacyPort"/>. Each
/// connection gets the same dialogue as in 1.x — sign in, one reply per request, the old
/// operation names and values — and the same answers: the hub is the only thing between these
/// counters and SQLite once the patcher has moved the database here.
/// </summary>
internal sealed class LegacyListener : IAsyncDisposable
{
    /// <summary>A longer line closes the connection.</summary>
    private const int MaxLineChars = 64 * 1024 * 1024;
    private readonly CounterHub _hub;
    private readonly TcpListener _listener;
    /// <summary>
    /// Cancelled by DisposeAsync, which wakes the pending accept and every pending line read.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Kept so DisposeAsync can wait for the accept loop to finish.
    /// </summary>
    private Task? _accepting;

    /// <summary>
    /// Only builds the listener; nothing is bound until Start.
    /// </summary>
    public LegacyListener(CounterHub hub, IPAddress address, int port)
    {
        _hub = hub;
        _listener = new TcpListener(address, port);
    }

    /// <summary>
    /// Read from the bound endpoint in Start, so a port of 0 reports the port the operating system
    /// picked.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>A 1.x counter spoke — what the wizard waits for after it moves the database here.</summary>
    public event EventHandler? LegacySeen;

    public void Start()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Started without awaiting; DisposeAsync awaits it later through _accepting.
        _accepting = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        // Leaves on cancellation, or when accepting throws one of the caught exceptions, which
        // Stop and cancellation raise.
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { break; }
            // Not awaited, so the loop keeps accepting while each connection is served on its own.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        // When Admit gives null the client is refused and nothing is registered with the hub.
        if (_hub.Admit(client) is not { } address) return;
        var stream = client.GetStream();
        var link = new LegacyLink(client, stream, address, _hub.Now);
        // Registered before the first read; the finally block closes and removes it on every exit
        // path.
        _hub.Add(link);

        try
        {
            // UTF-8 without BOM detection and a 16 KB buffer. leaveOpen lets disposing the reader
            // leave the stream for the link's OnClose.
            using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 16 * 1024, leaveOpen: true);
            // IsClosed becomes true when a send fails or HandleAsync closes the link because the
            // hub is busy.
            while (!link.IsClosed)
            {
                string? line;
                // A read error or cancellation ends serving quietly, and the finally block still
                // runs.
                try { line = await ReadLineAsync(reader, _stop.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or InvalidDataException) { return; }
                // Null means the stream ended with no pending characters.
                if (line is null) break;

                // Recorded before parsing, so even an unparsable line counts as activity.
                link.Heard(_hub.Now);
                JsonDocument request;
                // Malformed lines get no reply at all, since there is no id to answer.
                try { request = JsonDocument.Parse(line); }
                catch (JsonException) { continue; }
                // A non-object root is dropped. Otherwise the document passes to HandleAsync,
                // which disposes it on every path.
                if (request.RootElement.ValueKind != JsonValueKind.Object) { request.Dispose(); continue; }

                // For queued operations this returns once the work has started, so the next line
                // can be read while it runs. Replies can therefore arrive out of order and are
                // matched by id.
                await HandleAsync(link, request).ConfigureAwait(false);
            }
        }
        finally
        {
            link.Close();
            _hub.Remove(link);
        }
    }

    /// <summary>
    /// Reads one character at a time, and either CR or LF ends the line. With CRLF, "{}\r\n" gives
    /// "{}" and then an empty line, which fails to parse and is skipped.
    /// </summary>
    private static async Task<string?> ReadLineAsync(StreamReader reader, CancellationToken ct)
    {
        var line = new StringBuilder();
        var next = new char[1];
        while (true)
        {
            // At end of stream a partial line is still returned; with nothing pending it returns
            // null.
            if (await reader.ReadAsync(next.AsMemory(), ct).ConfigureAwait(false) == 0)
                return line.Length == 0 ? null : line.ToString();
            var ch = next[0];
            if (ch == '\n' || ch == '\r') return line.ToString();
            // Checked before appending, so a line may hold exactly MaxLineChars characters. The
            // next one throws, and ServeAsync ends the connection.
            if (line.Length >= MaxLineChars) throw new InvalidDataException("Line too long.");
            line.Append(ch);
        }
    }

    private async Task HandleAsync(LegacyLink link, JsonDocument request)
    {
        // With no free busy slot the request is dropped and the connection closed without a reply.
        if (!_hub.TryStartWork())
        {
            request.Dispose();
            link.Close();
            return;
        }

        // True means the queued task owns the slot and releases it in its own finally. A replay
        // hit, an in-flight refusal or an exception before Task.Run leaves it false, and the slot
        // is released here.
        var handedOff = false;
        try { handedOff = await HandleTrackedAsync(link, request).ConfigureAwait(false); }
        finally { if (!handedOff) _hub.EndWork(); }
    }

    /// <returns>Whether the busy slot was given to the queued reply (released when it is sent).</returns>
    private async Task<bool> HandleTrackedAsync(LegacyLink link, JsonDocument request)
    {
        var root = request.RootElement;
        // A missing or non-string id or op becomes "". An empty op fails as not_paired before
        // identification and as unknown_op after it.
        var id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString()! : "";
        var op = root.TryGetProperty("op", out var opEl) && opEl.ValueKind == JsonValueKind.String ? opEl.GetString()! : "";

        // A counter that never heard a reply retries, once. A retry decided a second
        // time races its own first answer and frees the slot twice — two withdrawals from a till
        // that was charged once.
        var key = ReplayKey(link, op, root);
        // Null for reads, for writes without a key and for statements inside a transaction; those
        // run every time.
        if (key is not null)
        {
            // The recorded answer is sent again under the new request id, and the work is not
            // repeated.
            if (_hub.Replays.TryGet(key, out var earlier))
            {
                link.SendResult(id, earlier as Func<Utf8JsonWriter, bool>);
                request.Dispose();
                return false;
            }
            // False means an earlier request with the same key is still being worked on.
            if (!_hub.Replays.TryStart(key))
            {
                link.SendError(id, "retry_in_flight", "The main counter is still saving this. Please wait a moment before trying again.");
                request.Dispose();
                return false;
            }
        }

        // These are awaited before the read loop continues, so a handshake's link.Counter is set
        // before the next line from that connection is dispatched.
        var concurrent = op is "handshake" or "pair" or "licenceState";
        // The task's finally disposes the request and frees the busy slot whether dispatch
        // succeeded or threw.
        var work = Task.Run(async () =>
        {
            try
            {
                var result = await DispatchAsync(link, op, root).ConfigureAwait(false);
                // Recorded before the reply goes out, so a retry sent after a lost reply finds the
                // answer.
                if (key is not null) _hub.Replays.Complete(key, result, _hub.Now);
                link.SendResult(id, result);
            }
            catch (Exception ex)
            {
                // A write that failed may have half-applied inside SQLite's transaction — and a
                // queued multi-statement script rolls back as a whole — so a retry is safe.
                if (key is not null) _hub.Replays.Fail(key);
                // A DomainException keeps its own code and message; SQLite and all other
                // exceptions are reported as database_error.
                var (code, message) = ex switch
                {
                    DomainException domain => (domain.Code, domain.Message),
                    SqliteException sql => ("database_error", sql.Message),
                    _ => ("database_error", ex.ToString()),
                };
                link.SendError(id, code, message);
            }
            finally
            {
                // Disposed only here, because the operation closures in DispatchAsync read from
                // root while they run.
                request.Dispose();
                _hub.EndWork();
            }
        });
        // True is returned in both cases, because the task's finally releases the slot.
        if (concurrent) await work.ConfigureAwait(false);
        return true;
    }

    /// <summary>What a lost reply is answered with, for an answer the worker already recorded.</summary>
    /// <remarks>
    /// Only the writes and their transaction commit. A transaction's own statements carry their
    /// handle and answer only the transaction they are in.
    /// </remarks>
    private static string? ReplayKey(LegacyLink link, string op, JsonElement req)
    {
        // Only a non-empty string key makes a write replayable.
        var key = req.TryGetProperty("key", out var keyEl) && keyEl.ValueKind == JsonValueKind.String ? keyEl.GetString() : null;
        if (string.IsNullOrEmpty(key) || !WriteOps.Contains(op)) return null;
        if (op != "txnCommit" && req.TryGetProperty("txn", out var txn) && txn.ValueKind == JsonValueKind.String) return null;
        // Scoped by counter id once identified, otherwise by address, so two tills that send the
        // same key never share an answer.
        return "legacy|" + (link.Counter?.CounterId ?? link.Address) + "|" + key;
    }

    // ------------------------------------------------------------------ dispatch

    /// <summary>The reply as a writer; <c>null</c> when the result is null.</summary>
    private async Task<Func<Utf8JsonWriter, bool>?> DispatchAsync(LegacyLink link, string op, JsonElement req)
    {
        switch (op)
        {
            // Handled before the identification check below, since these two are how a link gets
            // identified or paired.
            case "handshake": // before the identity check — this is the check
            case "pair":
                try
                {
                    RefuseOnPostgreSql(_hub.Database.Engine);
                    return op == "handshake" ? Handshake(link, req) : Pair(req);
                }
                catch (DomainException ex)
                {
                    // A till signing in with a stale token is telemetry, not a fault.
                    var token = req.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String
                        ? tk.GetString() : null;
                    // The name comes from the token's counter, otherwise from the request's
                    // counter field. The refusal is recorded and rethrown, so the till still
                    // receives the error.
                    var name = _hub.FindByToken(token)?.Name
                        ?? (req.TryGetProperty("counter", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null);
                    _hub.RecordRefusal(link.Address, name, null, "1.x", ex.Code, ex.Message, true);
                    throw;
                }
        }

        // Every other operation is refused on PostgreSQL too, and needs a link that completed a
        // handshake.
        RefuseOnPostgreSql(_hub.Database.Engine);
        if (link.Counter is null)
            throw new DomainException("not_paired", "This counter has not signed in to the main counter. Close QuavaRix on this counter and open it again.");

        if (op == "licenceState")
        {
            // Read once at dispatch, so the reply reflects the licence at that moment.
            var u = _hub.Licence().IsUnlocked;
            return w => { w.WriteStartObject(); w.WriteBoolean("activated", u); w.WriteEndObject(); return true; };
        }

        // When "txn" is absent the element stays default, with kind Undefined, so txnId is null.
        req.TryGetProperty("txn", out var txnEl);
        var txnId = txnEl.ValueKind == JsonValueKind.String ? txnEl.GetString() : null;
        switch (op)
        {
            case "txnBegin":
                // The new transaction is bound to this link, and its id is returned to the till as
                // a string.
                return Text((await _hub.BeginAsync(link).ConfigureAwait(false)).Id);
            case "txnCommit":
            case "txnRollback":
                if (txnId is null) throw new DomainException("txn_gone", "No transaction handle given.");
                // Another till's handle is answered as gone: a till completes only its own transaction.
                var tx = _hub.Transaction(txnId) is { } own && own.CounterId == link.Counter.CounterId ? own : throw HostTransaction.Gone();
                // Completion under its own lock: a commit reaching the worker seconds
                // late has already rolled the transaction back, and the award must not be repeated.
                await (op == "txnCommit" ? tx.CommitAsync() : tx.RollbackAsync()).ConfigureAwait(false);
                // Null is a null writer, which SendResult turns into a JSON null result.
                return Null;
        }

        var counterId = link.Counter.CounterId;
        // Built before a session is chosen, so the same closure runs standalone or inside a
        // transaction. An unknown op throws here, before any database access.
        Func<DbSession, ICollection<(string, long)>, Func<Utf8JsonWriter, bool>?> run = op switch
        {
            "rawQuery" => (DbSession s, ICollection<(string, long)> _)
                => Rows(Query(s, LegacySqlBuilder.Raw(req))),
            "query" => (DbSession s, ICollection<(string, long)> _)
                => Rows(Query(s, LegacySqlBuilder.Query(req))),
            "insert" => (DbSession s, ICollection<(string, long)> o) => Number(Write(s, LegacySqlBuilder.Insert(req), insertId: true, o)),
            "rawInsert" => (DbSession s, ICollection<(string, long)> o) => Number(Write(s, LegacySqlBuilder.Raw(req), insertId: true, o)),
            "update" => (DbSession s, ICollection<(string, long)> o) => Number(Write(s, LegacySqlBuilder.Update(req), insertId: false, o)),
            "delete" => (DbSession s, ICollection<(string, long)> o) => Number(Write(s, LegacySqlBuilder.Delete(req), insertId: false, o)),
            "rawUpdate" or "rawDelete" => (DbSession s, ICollection<(string, long)> o) => Number(Write(s, LegacySqlBuilder.Raw(req), insertId: false, o)),
            "execute" => (DbSession s, ICollection<(string, long)> o) => { Write(s, LegacySqlBuilder.Raw(req), insertId: false, o); return Null; },
            _ => throw new DomainException("unknown_op", $"Unknown operation: {op}"),
        };

        // Reads may use any open transaction handle; writes only one opened by the same counter.
        var isQuery = op is "rawQuery" or "query";
        if (txnId is not null)
        {
            // A till writes only inside its own transaction.
            var txn = _hub.Transaction(txnId) is { } open && (isQuery || open.CounterId == counterId) ? open : throw HostTransaction.Gone();
            // Inside a transaction, origins collect in the transaction's own list.
            return (Func<Utf8JsonWriter, bool>?)await txn.RunAsync(s => run(s, txn.Origins)).ConfigureAwait(false);
        }

        // Standalone reads get a throwaway origin list, because Write is never reached through
        // them.
        return isQuery
            ? _hub.Database.Read(s => run(s, new List<(string, long)>()))
            : _hub.Database.Write(s =>
            {
                // History is for the counter that acted, never for the main counter that merely
                // holds the database.
                s.CommitOrigin = counterId;
                // One operation, one table list: the writer's change log compares them.
                s.ChangedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Origins are recorded in the same write session as the statement that produced
                // them.
                var origins = new List<(string, long)>();
                var result = run(s, origins);
                CounterRegistry.RecordOrigins(s, origins, counterId);
                return result;
            });
    }

    private Func<Utf8JsonWriter, bool> Handshake(LegacyLink link, JsonElement req)
    {
        // A missing or non-number protocol counts as 0, so only 2 is accepted.
        if ((req.TryGetProperty("protocol", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0)
            != 2)
        {
            throw new DomainException("protocol_mismatch", "This counter is running a different version of QuavaRix Multi-Counter than the main counter. Install the same version on both, then try again.");
        }

        var token = req.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        var counter = _hub.FindByToken(token);
        // An inactive counter is refused the same way as an unknown token.
        if (counter is null || !counter.IsActive)
            throw new DomainException("not_paired", "This computer has not been added to the shop yet. On the main counter open Settings → Counters, press \"Add a till\", and type the code it shows here.");

        var refusal = _hub.SeatFor(counter);
        if (refusal is not null) throw new DomainException("seat_limit_reached", refusal.Message);

        // True when the link had no counter or a different one; a repeated handshake with the same
        // token skips Identified.
        var reconnect = link.Counter?.CounterId != counter.CounterId;
        link.Counter = counter;
        link.AppVersion = "legacy";
        if (reconnect) _hub.Identified(link);
        _hub.SeenLater(counter.CounterId, link.Address, "legacy");
        // Raised on every successful handshake, not just the first.
        LegacySeen?.Invoke(this, EventArgs.Empty);

        var shop = _hub.Licence().ShopName;
        return w =>
        {
            w.WriteStartObject();
            w.WriteString("shop", shop);
            w.WriteNumber("protocol", 2);
            w.WriteString("counter", counter.Name);
            w.WriteEndObject();
            return true;
        };
    }

    private Func<Utf8JsonWriter, bool> Pair(JsonElement req)
    {
        // The seat limit is checked first, so a full shop refuses before the code is looked at.
        var refusal = _hub.SeatForNew(null);
        if (refusal is not null) throw new DomainException("seat_limit_reached", refusal.Message);

        var code = req.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        refusal = _hub.Pairing.AcceptCode(code, _hub.Now);
        if (refusal is not null) throw new DomainException(refusal.Code, refusal.Message);

        var name = req.TryGetProperty("counter", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        // A blank or missing name becomes "Counter"; Item1 of the grant is the token sent back to
        // the till.
        var token = _hub.Grant("legacy", null, string.IsNullOrWhiteSpace(name) ? "Counter" : name!).Item1;
        var shop = _hub.Licence().ShopName;
        return w =>
        {
            w.WriteStartObject();
            w.WriteString("token", token);
            w.WriteString("shop", shop);
            w.WriteEndObject();
            return true;
        };
    }

    /// <summary>Turns legacy counters away once the main counter runs on PostgreSQL.</summary>
    internal static void RefuseOnPostgreSql(DbEngineKind engine)
    {
        // Also checked per statement in Query and Write, against the session's own engine.
        if (engine == DbEngineKind.PostgreSql)
            throw new DomainException("protocol_mismatch",
                "Update this PC to QuavaRix V2. The main counter now runs QuavaRix V2 with its new database, " +
                "which this older QuavaRix Multi-Counter cannot use. Nothing was saved from this PC. Install QuavaRix V2 here " +
                "(Fenrelia support: +92-300-5550100, WhatsApp or call), then open QuavaRix again.");
    }

    // ------------------------------------------------------------------ database access

    private static SqlRows Query(DbSession session, SqlStatement statement)
    {
        RefuseOnPostgreSql(session.Engine);
        // Statements the hub reserves for the main counter are refused before they run.
        CounterHub.RefuseMainCounterOnly(statement);
        return StatementRunner.Query(session.Connection, session.Transaction, statement);
    }

    private static long Write(DbSession session, SqlStatement statement, bool insertId, ICollection<(string Table, long Id)> origins)
    {
        RefuseOnPostgreSql(session.Engine);
        CounterHub.RefuseMainCounterOnly(statement);
        // Kind and target table are taken from the SQL text before it runs.
        var (kind, table) = SqlTargets.Of(statement.Sql);
        StatementRunner.Execute(session.Connection, session.Transaction, [statement]);
        // changes() and last_insert_rowid() are read on the same connection and transaction right
        // after the statement, so they describe it.
        var changes = (long)StatementRunner.Scalar(session.Connection, session.Transaction, SqlStatement.Plain("SELECT changes()"))!;
        var id = (long)StatementRunner.Scalar(session.Connection, session.Transaction, SqlStatement.Plain("SELECT last_insert_rowid()"))!;
        // ChangedTables is null when the session did not set it, as in transaction sessions.
        if (table is not null) session.ChangedTables?.Add(table);
        // AUTOINCREMENT keys only — the business-table test.
        if (kind == SqlTargets.Kind.Insert && changes == 1 && SqlTargets.IsBusiness(table))
            origins.Add((table!, id));
        // For inserts, zero changes returns 0 rather than a stale rowid; for example, an ignored
        // INSERT OR IGNORE answers 0. Otherwise the affected row count is returned.
        return insertId ? (changes == 0 ? 0 : id) : changes;
    }

    private static Func<Utf8JsonWriter, bool> Text(string value) => w => { w.WriteStringValue(value); return true; };
    private static Func<Utf8JsonWriter, bool> Number(long value) => w => { w.WriteNumberValue(value); return true; };

    /// <summary>
    /// Emits a JSON array with one object per row.
    /// </summary>
    private static Func<Utf8JsonWriter, bool> Rows(SqlRows rows) => w =>
    {
        w.WriteStartArray();
        foreach (var row in rows.Rows)
        {
            w.WriteStartObject();
            // A later column wins when two JOINed tables share a name — what 1.x's Cursor.getString(getColumnIndex) gave.
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            // Built per row. With columns [id, name, id] the map gives id→2, so Distinct writes id
            // from row[2], then name from row[1].
            for (var i = 0; i < rows.Columns.Count; i++) index[rows.Columns[i]] = i;
            foreach (var name in rows.Columns.Distinct(StringComparer.Ordinal))
            {
                w.WritePropertyName(name);
                LegacySqlBuilder.WriteValue(w, row[index[name]]);
            }
            w.WriteEndObject();
        }
        w.WriteEndArray();
        return true;
    };

    /// <summary>
    /// A null writer that stands for a JSON null result.
    /// </summary>
    private static readonly Func<Utf8JsonWriter, bool> Null = null!;
    /// <summary>
    /// Only these operations get replay keys, and txnCommit is one of them.
    /// </summary>
    private static readonly HashSet<string> WriteOps = new(StringComparer.Ordinal)
    {
        "insert", "update", "delete", "rawInsert", "rawUpdate", "rawDelete", "execute", "txnCommit",
    };

    // ------------------------------------------------------------------ lifecycle

    public async ValueTask DisposeAsync()
    {
        // Cancels first so pending accepts and reads wake, then stops the listener and waits for
        // the loop before disposing the token source.
        await _stop.CancelAsync().ConfigureAwait(false);
        _listener.Stop();
        if (_accepting is not null) await _accepting.ConfigureAwait(false);
        _stop.Dispose();
    }

    // ------------------------------------------------------------------ one way out

    /// <summary>One wire connection. A failed write closes it; only one write runs at a time.</summary>
    private sealed class LegacyLink : HubLink
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        /// <summary>
        /// Allows one socket write at a time per connection.
        /// </summary>
        private readonly SemaphoreSlim _write = new(1, 1);

        public LegacyLink(TcpClient client, NetworkStream stream, string address, DateTimeOffset now)
            : base(address, now)
        {
            _client = client;
            _stream = stream;
        }

        public override bool IsLegacy => true;

        /// <summary>
        /// A null result is written as JSON null.
        /// </summary>
        public void SendResult(string id, Func<Utf8JsonWriter, bool>? result) => Send(w =>
        {
            w.WriteStartObject();
            w.WriteString("id", id);
            w.WriteBoolean("ok", true);
            w.WritePropertyName("result");
            if (result is null) w.WriteNullValue(); else result(w);
            w.WriteEndObject();
        });

        public void SendError(string id, string code, string message) => Send(w =>
        {
            w.WriteStartObject();
            w.WriteString("id", id);
            w.WriteBoolean("ok", false);
            w.WriteString("code", code);
            w.WriteString("message", message);
            w.WriteEndObject();
        });

        /// <remarks>Sent only to counters still on the legacy wire; a >v2.0 counter gets its own batch with the seq.</remarks>
        public override void PushChanged(IReadOnlyCollection<string> tables) =>
            Send(w => { w.WriteStartObject(); w.WriteString("op", "changed"); w.WriteEndObject(); });

        private void Send(Action<Utf8JsonWriter> write)
        {
            // Serialised into memory first, so the socket only ever receives whole lines.
            var buffer = new ArrayBufferWriter<byte>();
            using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                write(json);
            // One extra byte holds the newline that ends the line.
            var line = new byte[buffer.WrittenCount + 1];
            buffer.WrittenSpan.CopyTo(line);
            line[^1] = (byte)'\n';
            // Not awaited; the caller continues while the write waits its turn on the semaphore.
            _ = SendAsync(line);
        }

        private async Task SendAsync(byte[] line)
        {
            // A closed link drops the line without waiting for the semaphore.
            if (IsClosed) return;
            await _write.WaitAsync().ConfigureAwait(false);
            try { await _stream.WriteAsync(line).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                // A failed write closes the link, which also ends the read loop in ServeAsync.
                Close();
            }
            finally { _write.Release(); }
        }

        protected override void OnClose()
        {
            // Disposes the stream before the client, ignoring an I/O or disposed error so the
            // client is still disposed.
            try { _stream.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            _client.Dispose();
        }
    }
}
