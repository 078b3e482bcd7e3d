/*
 * Accepts tills over TCP, runs each connection on its own task and answers the JSON messages that
 * arrive on it. Each message passes through DispatchAsync, which registers it as hub work before
 * anything runs. Hello, pair, handshake, ping and update requests are answered at once; every
 * other operation needs a link whose handshake has set its Counter, and runs against the hub's
 * database or an open transaction. Every answer echoes the request id, and errors go through
 * ErrorFor. The hub holds the shared state: seats, pairing, open transactions, the replay guard
 * and options. A till's usual order is handshake, begin, then execute or insert with the returned
 * txn, then commit or rollback.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuavaRix.Core;
using QuavaRix.Counters.Wire;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Counters.Host;

/// <summary>
/// The counter network, plus the one listener allowed through a PC firewall without a dialogue. Certificated TLS, the main
/// counter's certificate fingerprint pinned at pairing; nothing spoken plainly until the fingerprint and the pairing PIN
/// have matched.
/// </summary>
internal sealed partial class V2Listener : IAsyncDisposable
{
    /// <summary>
    /// Every answer reads or changes shared state through the hub: seats, pairing window,
    /// transactions, the replay guard and the database.
    /// </summary>
    private readonly CounterHub _hub;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private Task? _accepting;

    // One update piece's worth of bytes; a bigger ask is cut to 1 MiB.
    internal const int MaxUpdateChunk = 1024 * 1024;

    public V2Listener(CounterHub hub, X509Certificate2 certificate, IPAddress address, int port)
    {
        _hub = hub;
        _certificate = certificate;
        // Computed once from the certificate; it is sent in hello and pair answers and passed to
        // AcceptProof, so a pairing proof is tied to this certificate.
        Fingerprint = HostCertificate.Fingerprint(certificate);
        // Created unbound here; nothing is accepted until Start.
        _listener = new TcpListener(address, port);
    }

    public string Fingerprint { get; }
    /// <summary>
    /// Read from the bound endpoint in Start, so a port of 0 becomes the port the system actually
    /// chose.
    /// </summary>
    public int Port { get; private set; }

    public void Start()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Kept so DisposeAsync can wait until the loop has ended.
        _accepting = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        // The loop ends either when the token is cancelled or when an accept fails with one of the
        // exceptions caught below.
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancelling the token or stopping the listener in DisposeAsync ends this wait
                // with one of the caught exceptions.
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break; // the host was shut
            }
            // Not awaited: the loop returns to accepting at once while this connection is served.
            _ = ServeAsync(client); // one stalled till must not keep the main counter from accepting the next
        }
    }

    /// <summary>
    /// Every successful TryStartWork must be matched by exactly one EndWork and one disposal of the
    /// message. Whichever of the finally below or DispatchTrackedAsync's continuation does this
    /// depends on whether the work was handed off.
    /// </summary>
    private async Task DispatchAsync(V2Link link, JsonDocument message)
    {
        // Register this request before handing ownership to a background task. Disposal then drains both immediate
        // answers and threadpool work; synchronous SQLite work cannot race host storage shutdown.
        if (!_hub.TryStartWork())
        {
            // When the hub takes no more work, the message is released and the link closed without
            // sending any answer.
            message.Dispose();
            link.Close();
            return;
        }

        var handedOff = false;
        try
        {
            // If DispatchTrackedAsync throws, handedOff stays false and the finally still releases
            // the message and the work slot.
            handedOff = await DispatchTrackedAsync(link, message).ConfigureAwait(false);
        }
        finally
        {
            if (!handedOff) { message.Dispose(); _hub.EndWork(); }
        }
    }

    private async Task<bool> DispatchTrackedAsync(V2Listener.V2Link link, JsonDocument message)
    {

        var root = message.RootElement;
        // A missing or non-numeric id becomes 0. The answer carries the same id, so {"op":"ping"}
        // is answered with "id": 0.
        var id = root.TryGetProperty("id", out var idElem) && idElem.ValueKind == JsonValueKind.Number ? idElem.GetInt64() : 0L;
        // A missing op becomes the empty string, which is refused as handshake_required before
        // sign-in and as unknown_op after it.
        var op = root.TryGetProperty("op", out var opElem) ? opElem.GetString() ?? string.Empty : string.Empty;

        // An operation that cannot need the SQLite host is answered at once, on the listening task. A slow query must not
        // keep a till's hello — or a second till that is still signing in — waiting behind it.
        switch (op)
        {
            // Immediate runs when AnswerAsync invokes the lambda, inside its try, so a refusal
            // thrown there becomes an error answer rather than a crash.
            case "hello" or "pair" or "handshake" or "ping":
                await AnswerAsync(link, id, () => Task.FromResult(Immediate(link, op, root))).ConfigureAwait(false);
                // False means nothing was handed off, so DispatchAsync's finally releases the
                // message and the work slot.
                return false;
            case "update_release" or "update_chunk":
                // Update checks the token and machine itself, so update pieces can be fetched on a
                // link that has not done the handshake.
                await AnswerAsync(link, id, () => Task.FromResult(Update(op, root))).ConfigureAwait(false);
                return false;
        }

        // Everything else needs the database; nothing else may do anything before the till has signed in.
        if (link.Counter is null)
        {
            link.Send(Error(id, "handshake_required", "This till has not signed in to the main counter yet. Nothing was done."));
            return false;
        }

        // A txn value that is not a JSON string is treated as no transaction at all.
        var txn = root.TryGetProperty("txn", out var txnElem) && txnElem.ValueKind == JsonValueKind.String ? txnElem.GetString() : null;
        Task<JsonNode> work;
        try
        {
            // Each arm either throws straight away, for example from OwnTxn or while reading the
            // statement, or returns a task. Exceptions of the listed types that are thrown
            // straight away become a faulted task below, so they take the same answer path.
            work = op switch
            {
                "licence" => Task.FromResult<JsonNode>(LicenceNode(_hub.Licence())),
                "query" => StatementAsync(txn, root, static (s, st) => WireValues.Rows(StatementRunner.Query(s, st))),
                "scalar" => StatementAsync(txn, root, static (s, st) => new JsonObject { ["value"] = WireValues.ToNode(StatementRunner.Scalar(s, st)) }),
                "schema" => StatementAsync(txn, root, (s, _) => CatalogAnswer(s, root), statement: false),
                "execute" => WriteAsync(OwnTxn(link, txn), root, insert: false),
                "insert" => WriteAsync(OwnTxn(link, txn), root, insert: true),
                "begin" => BeginAsync(link),
                "commit" => CommitAsync(link, txn, root),
                "rollback" => RollbackAsync(OwnTxn(link, txn)),
                _ => throw new MainCounterRefusedException("unknown_op", $"Unknown operation: {op}"),
            };
        }
        catch (Exception ex) when (ex is DomainException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            // A request wrongly shaped gets an answer, not the listener a crash.
            work = Task.FromException<JsonNode>(ex);
        }

        // AnswerAsync catches every failure, so this continuation always runs once the answer is
        // queued. The message is disposed only then because root borrows its memory, and the
        // running work still reads it, for example the catalog lambda.
        _ = AnswerAsync(link, id, () => work).ContinueWith(
            _ =>
            {
                message.Dispose();
                _hub.EndWork();
            },
            TaskScheduler.Default);
        // True hands disposal of the message and the EndWork call to the continuation above.
        return true;
    }

    /// <summary>
    /// Catches every exception, including one thrown synchronously by work(), so exactly one answer
    /// is sent for each request.
    /// </summary>
    private static async Task AnswerAsync(V2Link link, long id, Func<Task<JsonNode>> work)
    {
        JsonNode answer;
        try
        {
            // The result is awaited inside the initializer; if it fails, no success object is
            // built and the catch supplies the error instead.
            answer = new JsonObject
            {
                ["id"] = id,
                ["ok"] = true,
                ["result"] = await work().ConfigureAwait(false),
            };
        }
        catch (Exception ex) { answer = ErrorFor(id, ex); }
        link.Send(answer);
    }

    /// <summary>
    /// How a failure crosses the wire: a domain refusal keeps its code, SQLite keeps its own numbers, a wrongly shaped
    /// request becomes "bad_request", and only a failure with no name of its own becomes "database_error".
    /// </summary>
    internal static JsonObject ErrorFor(long id, Exception e) => e switch
    {
        SqliteException sqlite => new JsonObject
        {
            ["id"] = id,
            ["ok"] = false,
            ["code"] = "sqlite",
            ["message"] = sqlite.Message,
            ["sqlite"] = sqlite.SqliteErrorCode,
            ["sqlite_ext"] = sqlite.SqliteExtendedErrorCode,
        },
        DomainException d => Error(id, d.Code, d.Message),
        FormatException or KeyNotFoundException or InvalidOperationException => Error(id, "bad_request", e.Message),
        _ => Error(id, "database_error", e.Message),
    };

    /// <summary>
    /// The shape of every failure that is not a SQLite one: id, ok false, a code and a message.
    /// </summary>
    private static JsonObject Error(long id, string code, string message) => new()
    {
        ["id"] = id,
        ["ok"] = false,
        ["code"] = code,
        ["message"] = message,
    };

    // ---------------------------------------------------------------------------------------- answers

    /// <summary>Answered without the database, on the listening task — a till may ask before it has signed in.</summary>
    private JsonNode Immediate(V2Link link, string op, JsonElement root)
    {
        switch (op)
        {
            case "ping":
                // Returns the hub's clock as Unix milliseconds.
                return new JsonObject { ["at"] = _hub.Now.ToUnixTimeMilliseconds() };

            case "hello":
            {
                // Allowed before sign-in. The pairing flag is true only while the pairing window
                // is open and no cloud notice is set.
                var licence = _hub.Licence();
                return new JsonObject
                {
                    ["product"] = "QuavaRix",
                    ["role"] = "main",
                    ["shop"] = licence.ShopName,
                    ["protocol"] = 1,
                    ["app_version"] = _hub.Options.AppVersion,
                    ["compat"] = _hub.Options.CompatLevel,
                    ["fp"] = Fingerprint,
                    ["pairing"] = _hub.Pairing.IsOpen(_hub.Now) && _hub.CloudNotice is null,
                    ["cloud"] = _hub.CloudNotice is not null,
                };
            }

            case "pair":
            {
                // A taken identity is refused before the proof is checked, so repeated attempts cannot lock out a live till.
                var machineId = Text(root, "machine_id");
                // Each refusal is recorded with the link's address and then rethrown, so
                // AnswerAsync sends it with its own code.
                try
                {
                    // The checks run in this order: cloud notice, versions, a taken identity, and
                    // the proof last.
                    RefuseOnCloud();
                    RequireSameVersion(root);
                    if (_hub.SeatForNew(machineId) is { } taken) throw new MainCounterRefusedException(taken.Code, taken.Message);
                    // The proof is checked against the nonce and this listener's fingerprint at
                    // the hub's current time.
                    if (_hub.Pairing.AcceptProof(Text(root, "proof"), Text(root, "nonce"), Fingerprint, _hub.Now) is { } refusal)
                        throw new MainCounterRefusedException(refusal.Code, refusal.Message);
                }
                catch (MainCounterRefusedException refused)
                {
                    _hub.RecordRefusal(link.Address, Text(root, "name"), machineId, Text(root, "app_version"),
                        refused.Code, refused.Message, legacy: false);
                    throw;
                }
                // The returned token is what later handshake and update requests must present.
                var (token, seat) = _hub.Grant(protocol: "v2", machineId, Text(root, "name"));
                return new JsonObject
                {
                    ["token"] = token,
                    ["fp"] = Fingerprint,
                    ["counter_id"] = seat.CounterId,
                    ["tag"] = seat.Tag,
                    ["name"] = seat.Name,
                    ["shop"] = _hub.Licence().ShopName,
                };
            }

            // Only "handshake" reaches this branch, because DispatchTrackedAsync sends just hello,
            // pair, handshake and ping here.
            default:
            {
                // Takes the link for its seat once the token, the machine and the versions all match.
                var seat = _hub.FindByToken(Text(root, "token"));
                var machineId = Text(root, "machine_id");
                try
                {
                    RefuseOnCloud();
                    RequireSameVersion(root);
                    // A seat with no stored MachineId accepts any machine id. A seat with one
                    // needs an exact ordinal match, so "PC-1" against "pc-1" is refused.
                    if (seat is null || !seat.IsActive || seat.Protocol != "v2"
                        || (seat.MachineId is not null && !string.Equals(seat.MachineId, machineId, StringComparison.Ordinal)))
                        throw new MainCounterRefusedException("not_paired",
                            "This till has not been added to the shop, or it was removed. Pair it again: on the main counter " +
                            "open Settings → Counters and press \"Add a till\".");
                    // SeatFor can still refuse a seat that matched; its code and message are
                    // passed on unchanged.
                    if (_hub.SeatFor(seat) is { } refusal) throw new MainCounterRefusedException(refusal.Code, refusal.Message);
                }
                catch (MainCounterRefusedException refused)
                {
                    // The seat's own name is recorded when the token matched a seat, and the
                    // requested name otherwise.
                    _hub.RecordRefusal(link.Address, seat?.Name ?? Text(root, "name"), machineId, Text(root, "app_version"),
                        refused.Code, refused.Message, legacy: false);
                    throw;
                }
                // Setting Counter is what unlocks database operations on this link, and it happens
                // only after every check above has passed.
                link.Counter = seat;
                link.AppVersion = Text(root, "app_version");
                // The hub is told of the signed-in link, and the seat's last address and app
                // version are recorded.
                _hub.Identified(link);
                _hub.SeenLater(seat.CounterId, link.Address, link.AppVersion);
                var licence = _hub.Licence();
                return new JsonObject
                {
                    ["counter_id"] = seat.CounterId,
                    ["tag"] = seat.Tag,
                    ["name"] = seat.Name,
                    ["shop"] = licence.ShopName,
                    ["licence"] = LicenceNode(licence),
                    ["app_version"] = _hub.Options.AppVersion,
                    ["engine"] = EngineName(_hub.Database.Engine),
                };
            }
        }
    }

    /// <summary>Serves one update piece, only to a paired till.</summary>
    private JsonNode Update(string op, JsonElement root)
    {
        // Makes the same seat checks as the handshake but sets no Counter and makes no version
        // check, so a till whose version was refused can still fetch pieces.
        var seat = _hub.FindByToken(Text(root, "token"));
        var machineId = Text(root, "machine_id");
        if (seat is null || !seat.IsActive || seat.Protocol != "v2"
            || (seat.MachineId is not null && !string.Equals(seat.MachineId, machineId, StringComparison.Ordinal)))
            throw new MainCounterRefusedException("not_paired",
                "This till has not been added to the shop, or it was removed. Pair it again: on the main counter " +
                "open Settings → Counters and press \"Add a till\".");

        var version = Text(root, "version") ?? string.Empty;
        // When no update source is configured, or it holds no such version, the request is refused
        // as update_unavailable.
        var release = _hub.Options.Updates?.Find(version);
        if (release is null)
            throw new MainCounterRefusedException("update_unavailable",
                $"The main counter has no QuavaRix {version} installer to share. Install QuavaRix {version} on this PC with its setup.");

        if (op == "update_release")
        {
            return new JsonObject
            {
                ["version"] = release.Version,
                // The signed release document, byte for byte as it was verified — every field and its signature.
                ["release"] = JsonNode.Parse(release.SignedReleaseJson),
                ["notes"] = release.Notes,
                ["size"] = release.Size,
            };
        }

        // The exact size travels with update_release; a bigger ask is cut to the cap.
        var offset = root.TryGetProperty("offset", out var offsetElem) && offsetElem.ValueKind == JsonValueKind.Number ? offsetElem.GetInt64() : -1L;
        // The length must be a positive number. A value that does not fit an int throws
        // FormatException, which is answered as bad_request.
        var asked = root.TryGetProperty("length", out var lengthElem) && lengthElem.ValueKind == JsonValueKind.Number ? lengthElem.GetInt32() : 0;
        // An offset equal to Size is allowed and yields zero bytes, which is how the end of the
        // file reads.
        if (offset < 0 || offset > release.Size || asked <= 0)
            throw new FormatException("The update piece asked for is out of range.");
        // With Size 2,500,000, offset 2,000,000 and asked 4,194,304, the cap gives 1,048,576 and
        // the remaining bytes give 500,000, so 500,000 bytes are sent.
        var length = (int)Math.Min(Math.Min(asked, MaxUpdateChunk), release.Size - offset);

        var buffer = new byte[length];
        // Updates is non-null here because Find returned a release. The setup file is opened for
        // each piece and closed before answering.
        using (var setup = _hub.Options.Updates!.OpenSetup(version))
        {
            setup.Seek(offset, SeekOrigin.Begin);
            setup.ReadExactly(buffer);
        }
        // The offset is echoed so the till can place the Base64 bytes.
        return new JsonObject { ["offset"] = offset, ["data"] = Convert.ToBase64String(buffer) };
    }

    private void RefuseOnCloud()
    {
        // A cloud notice blocks pairing and handshake; hello also reports pairing as closed while
        // it is set.
        if (_hub.CloudNotice is { } notice)
            throw new MainCounterRefusedException("shop_on_cloud", notice);
    }

    /// <summary>Refuses a till that speaks another protocol or runs an incompatible version.</summary>
    private void RequireSameVersion(JsonElement root)
    {
        // The protocol must be exactly 1; a missing or non-numeric protocol counts as 0 and is
        // refused.
        var protocol = root.TryGetProperty("protocol", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
        if (protocol != 1)
            throw new MainCounterRefusedException("protocol_mismatch",
                "This PC and the main counter run different versions of QuavaRix. Update this PC to the main counter's " +
                "version, then open QuavaRix again.");

        // A missing compat level counts as 0. VersionCheck compares the till's app version and
        // compat level with this host's own.
        var compat = root.TryGetProperty("compat", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
        if (VersionCheck.Refusal(Text(root, "app_version"), compat, _hub.Options.AppVersion, _hub.Options.CompatLevel)
            is { } mismatch)
            throw new MainCounterRefusedException(mismatch.Code, mismatch.Message);
    }

    /// <summary>
    /// Used both by the licence operation and by the handshake answer.
    /// </summary>
    internal static JsonObject LicenceNode(CounterHostLicence licence) => new()
    {
        ["shop"] = licence.ShopName,
        ["unlocked"] = licence.IsUnlocked,
        ["product"] = licence.Product,
        ["seat_limit"] = licence.SeatLimit,
    };

    /// <summary>
    /// Any engine other than PostgreSql is reported as sqlite.
    /// </summary>
    internal static string EngineName(DbEngineKind engine) =>
        engine == DbEngineKind.PostgreSql ? "postgresql" : "sqlite";

    /// <summary>Answers a till's question about the shared database's schema.</summary>
    internal static JsonNode CatalogAnswer(DbSession s, JsonElement root)
    {
        // A missing call or table becomes the empty string; an empty call ends in the
        // unknown-question refusal.
        var call = Text(root, "call") ?? string.Empty;
        var table = Text(root, "table") ?? string.Empty;
        switch (call)
        {
            case "tables":
                return new JsonObject { ["tables"] = Names(SchemaInfo.Tables(s)) };
            case "tables_created":
                return new JsonObject { ["tables"] = Names(SchemaInfo.TablesInCreationOrder(s)) };
            case "exists":
                return new JsonObject { ["exists"] = s.TableExists(table) };
            case "columns":
                return new JsonObject
                {
                    ["columns"] = new JsonArray(s.Columns(table).Select(c => (JsonNode)new JsonObject
                    {
                        ["name"] = c.Name,
                        ["type"] = c.DeclaredType,
                        ["notnull"] = c.NotNull,
                        ["default"] = c.DefaultValue,
                        ["pk"] = c.PrimaryKeyIndex,
                    }).ToArray()),
                };
            case "foreign_keys":
                return new JsonObject
                {
                    ["keys"] = new JsonArray(SchemaInfo.ForeignKeys(s, table).Select(k => (JsonNode)new JsonObject
                    {
                        ["table"] = k.Table,
                        ["from"] = Names(k.From),
                        ["to"] = Names(k.To),
                        ["on_update"] = k.OnUpdate,
                        ["on_delete"] = k.OnDelete,
                    }).ToArray()),
                };
            case "indexes":
                return new JsonObject
                {
                    ["indexes"] = new JsonArray(SchemaInfo.Indexes(s, table).Select(i => (JsonNode)new JsonObject
                    {
                        ["name"] = i.Name,
                        ["unique"] = i.Unique,
                        ["origin"] = i.Origin,
                        ["columns"] = Names(i.Columns),
                    }).ToArray()),
                };
            case "autoincrement":
            {
                var tables = new JsonObject();
                foreach (var (name, autoincrement) in SchemaInfo.AutoincrementTables(s))
                    tables[name] = autoincrement;
                return new JsonObject { ["tables"] = tables };
            }
            case "user_version":
                return new JsonObject { ["value"] = SchemaInfo.UserVersion(s) };
            // Answered only when the session given is a write one; otherwise these calls fall
            // through to the unknown-question refusal.
            case "set_user_version" when s.IsWrite:
                // A missing value throws KeyNotFoundException and a non-numeric one
                // InvalidOperationException; ErrorFor answers both as bad_request.
                SchemaInfo.SetUserVersion(s, root.GetProperty("value").GetInt64());
                return new JsonObject();
            case "defer_foreign_keys" when s.IsWrite:
                SchemaInfo.DeferForeignKeys(s);
                return new JsonObject();
        }
        throw new MainCounterRefusedException("bad_request", $"Unknown catalog question: {call}");
    }

    /// <summary>
    /// Turns each name into a JSON string and returns them as an array.
    /// </summary>
    internal static JsonArray Names(IEnumerable<string> values) =>
        new(values.Select(v => (JsonNode)JsonValue.Create(v)).ToArray());

    /// <summary>
    /// Statements are checked by RefuseMainCounterOnly before running. With a handle, the work runs
    /// inside that transaction; without one, it runs as a read on the thread pool, off the
    /// listening task.
    /// </summary>
    private Task<JsonNode> StatementAsync(string? txnId, JsonElement root, Func<DbSession, SqlStatement, JsonNode> run, bool statement = true)
    {
        // A catalog question carries no statement.
        var queried = statement ? WireValues.ReadStatement(root.GetProperty("statement")) : SqlStatement.Plain(string.Empty);
        if (statement) CounterHub.RefuseMainCounterOnly(queried);
        if (txnId is not null)
        {
            // A handle the hub no longer knows is answered with HostTransaction.Gone().
            var inside = _hub.Transaction(txnId) ?? throw HostTransaction.Gone();
            // GetAwaiter().GetResult() rethrows the original exception instead of an
            // AggregateException, so ErrorFor still maps it by its own type.
            return inside.RunAsync(s => run(s, queried)).ContinueWith(t => (JsonNode)t.GetAwaiter().GetResult(), TaskScheduler.Default);
        }
        return Task.Run(() => _hub.Database.Read(s => run(s, queried)));
    }

    /// <summary>
    /// A write, or one keyed by a statement key and therefore answered again if the frame is: a retry's stored result
    /// is answered rather than written twice — a sale keeps its number.
    /// </summary>
    private Task<JsonNode> WriteAsync(string? txnId, JsonElement root, bool insert)
    {
        // Writes outside a transaction are refused.
        if (txnId is null) throw new MainCounterRefusedException("bad_request", "A till writes only inside a transaction.");
        var txn = _hub.Transaction(txnId) ?? throw HostTransaction.Gone();
        var statements = WireValues.ReadStatements(root.GetProperty("statements"));
        var key = Text(root, "key");
        // If a till sends an insert keyed "k1", loses the answer and sends it again, the stored
        // rowid is answered and nothing is written twice.
        if (key is not null && txn.KeyedResults.TryGetValue(key, out var stored))
            return Task.FromResult(Result(stored, insert));
        return txn.RunAsync(s =>
        {
            var result = CounterHub.RunWrite(s, statements, insert, txn.Origins);
            // Stored only in this transaction's KeyedResults, so a replay is recognised only while
            // this transaction is still open.
            if (key is not null) txn.KeyedResults[key] = result; // remembered in the transaction
            return result;
        }).ContinueWith(t => Result(t.GetAwaiter().GetResult(), insert), TaskScheduler.Default);
    }

    /// <summary>
    /// The casts expect RunWrite to return a long rowid for an insert and an int change count
    /// otherwise.
    /// </summary>
    private static JsonNode Result(object value, bool insert) =>
        insert ? new JsonObject { ["rowid"] = (long)value } : new JsonObject { ["changes"] = (int)value };

    private async Task<JsonNode> BeginAsync(V2Link link)
    {
        // The hub opens a transaction for this link; its Id is the handle for later writes, commit
        // and rollback.
        var txn = await _hub.BeginAsync(link).ConfigureAwait(false);
        return new JsonObject { ["txn"] = txn.Id };
    }

    private async Task<JsonNode> CommitAsync(V2Link link, string? txnId, JsonElement root)
    {
        if (txnId is null) throw new MainCounterRefusedException("bad_request", "No transaction handle given.");
        // Counter is non-null here because database operations are refused before the handshake.
        var counter = link.Counter!.CounterId;
        // Without a key, "commit-" plus the handle is used, so a repeated commit of one
        // transaction shares a key.
        var key = Text(root, "key") ?? $"commit-{txnId}";

        // The same guard every other replay uses: a second request for this commit is told "in flight",
        // and a later one is answered from the result.
        var replayKey = $"{counter}|{key}";
        // A completed key is answered as replayed without touching the transaction.
        if (_hub.Replays.TryGet(replayKey, out _)) return new JsonObject { ["committed"] = true, ["replayed"] = true };
        // TryStart fails while another request holds the same key, and that request is told to
        // retry.
        if (!_hub.Replays.TryStart(replayKey))
            throw new MainCounterRefusedException("retry_in_flight", "The main counter is still saving this. Please wait a moment before trying again.");
        try
        {
            var txn = _hub.Transaction(txnId);
            // A commit of another till's transaction is refused.
            if (txn is not null && txn.CounterId != counter)
                throw new MainCounterRefusedException("bad_request", "This transaction belongs to another till.");
            if (txn is not null)
            {
                // Only the commit that asks for it gets the outbox intent.
                var outbox = root.TryGetProperty("outbox", out var o) && o.ValueKind == JsonValueKind.True;
                try
                {
                    await txn.CommitAsync(outbox, key).ConfigureAwait(false);
                }
                catch (DomainException ex) when (ex.Code == "txn_gone" && WasCommitted(key))
                {
                    // An earlier attempt with this key already committed; answered the way the replay path answers it.
                }
            }
            else if (!WasCommitted(key)) // the transaction is gone: answered only if it was committed
                throw HostTransaction.Gone();

            // Marks the key done, so later retries take the TryGet path above.
            _hub.Replays.Complete(replayKey, true, _hub.Now);
            return new JsonObject { ["committed"] = true };
        }
        catch { _hub.Replays.Fail(replayKey); throw; }
    }

    /// <summary>Whether this commit key was committed earlier.</summary>
    private bool WasCommitted(string key) => _hub.Database.Read(s => CounterRegistry.WasCommitted(s, key));

    /// <summary>Passes the handle on only if the transaction is this till's own.</summary>
    private string? OwnTxn(V2Link link, string? txnId)
    {
        // A handle belonging to another till is refused; an unknown handle is passed on unchanged,
        // and the callee then reports it as gone.
        if (txnId is not null && _hub.Transaction(txnId) is { } txn && txn.CounterId != link.Counter!.CounterId)
            throw new MainCounterRefusedException("bad_request", "This transaction belongs to another till.");
        return txnId;
    }

    private async Task<JsonNode> RollbackAsync(string? txnId)
    {
        // A handle that no longer exists is still answered as rolled back, so a repeated rollback
        // succeeds.
        var txn = _hub.Transaction(txnId);
        if (txn is not null) await txn.RollbackAsync().ConfigureAwait(false);
        return new JsonObject { ["rolled_back"] = true };
    }

    /// <summary>
    /// A value that is not a JSON string counts as absent.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the loop see the stop. Stopping the listener ends a pending
        // accept, and the token source is disposed only once the loop no longer uses it.
        await _stop.CancelAsync().ConfigureAwait(false);
        _listener.Stop();
        if (_accepting is not null) await _accepting.ConfigureAwait(false);
        _stop.Dispose();
    }

    /// <summary>One till's certificated connection. WHY sends are serialised: a command's answer and a watcher's push
    /// arrive from different tasks and must never trail each other's bytes.</summary>
    private sealed class V2Link : HubLink
    {
        /// <summary>
        /// Nullable so OnClose can dispose them with null checks.
        /// </summary>
        private TcpClient? _client;
        private SslStream? _stream;
        /// <summary>
        /// One slot, so only one frame is written at a time.
        /// </summary>
        private readonly SemaphoreSlim _write = new(1, 1);

        public V2Link(TcpClient client, SslStream stream, string address, DateTimeOffset now) : base(address, now)
        {
            _client = client;
            _stream = stream;
        }

        public override bool IsLegacy => false;

        /// <summary>
        /// Fire-and-forget; SendAsync handles the write failures it expects itself.
        /// </summary>
        public void Send(JsonNode message) => _ = SendAsync(message);

        private async Task SendAsync(JsonNode message)
        {
            // A message for a closed link is dropped without error.
            if (IsClosed) return;
            await _write.WaitAsync().ConfigureAwait(false);
            try
            {
                // The whole frame is written while the slot is held, so an answer and a push never
                // interleave their bytes.
                await Frames.WriteAsync(_stream!, message).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or InvalidDataException)
            {
                // A failed write closes the link.
                Close(); // the till reconnects
            }
            finally
            {
                // Released even after a failure so sends that are waiting do not stay stuck.
                _write.Release();
            }
        }

        /// <summary>Tells the till which tables changed; no list means anything may have.</summary>
        public override void PushChanged(IReadOnlyCollection<string>? tables)
        {
            // A null list is sent as "tables": null, while an empty list is sent as an empty
            // array.
            var names = tables?.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray();
            Send(new JsonObject { ["push"] = "changed", ["tables"] = names is null ? null : new JsonArray(names) });
        }

        protected override void OnClose()
        {
            // Errors from disposing the stream are ignored; the client is still disposed after it.
            try { _stream?.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            _client?.Dispose();
        }
    }
}
