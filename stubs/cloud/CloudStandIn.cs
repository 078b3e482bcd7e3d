// QuavaRix Cloud stand-in: the sync API (api/v2) the 005 clients call, in memory, on 127.0.0.1.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using QuavaRix.Core;
using QuavaRix.Data.Mirror;
using QuavaRix.Migration.Reconciliation;

namespace QuavaRix.Stubs.Cloud;

/// <summary>
/// A small working cloud for runs and tests on this machine: device enrolment, push with its
/// sequence checks and replayed batches, the event pull and the replica feed with cursors, the
/// doorbell, mirror snapshots uploaded in chunks with their SHA-256, restores served in parts.
/// The plan answers unpaid until <see cref="SetSubscription"/> says otherwise; seat sign-in, the
/// move, going back, translation and error reports get plain answers. Any path prefix before the
/// endpoint (<c>/api/v2/</c>, <c>/api/v1/</c>) is accepted.
/// </summary>
public sealed class CloudStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Tenant> _tenants = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Subscription> _plans = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Snapshot> _snapshots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Restore> _restores = new(StringComparer.Ordinal);
    private readonly List<JsonObject> _reports = [];
    private int _dropAnswers;

    private CloudStandIn(WebApplication app) => _app = app;

    /// <summary>The root address, e.g. <c>http://127.0.0.1:40123</c>.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>What <c>SyncOptions.BaseUrl</c> (or a build's <c>QuavaRixCloudUrl</c> + /api/v2) points at.</summary>
    public string ApiV2 => BaseUrl + "/api/v2";

    /// <summary>The chunk size handed out for a mirror snapshot.</summary>
    public int ChunkSize { get; set; } = 64 * 1024;

    /// <summary>The part size a restore is split into.</summary>
    public int PartSize { get; set; } = 64 * 1024;

    /// <summary>How long the doorbell holds a request open before answering "not moved".</summary>
    public TimeSpan BellWait { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>The error reports received, as sent.</summary>
    public IReadOnlyList<JsonObject> ErrorReports { get { lock (_gate) return [.. _reports]; } }

    /// <summary>Starts the stand-in; port 0 takes a free port.</summary>
    public static async Task<CloudStandIn> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}");
        var app = builder.Build();
        var stub = new CloudStandIn(app);
        app.Run(stub.HandleAsync);
        await app.StartAsync().ConfigureAwait(false);
        stub.BaseUrl = app.Urls.First().TrimEnd('/');
        return stub;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ what a test sets

    /// <summary>The licence's plan is paid until <paramref name="paidUntil"/>.</summary>
    public void SetSubscription(string licenseKey, DateTimeOffset paidUntil, string status = "active")
    {
        lock (_gate) _plans[licenseKey] = new Subscription(status, paidUntil);
    }

    /// <summary>The copy of the shop a restore of this licence is built from (a SQLite file).</summary>
    public void SetRestoreSource(string licenseKey, string sqlitePath)
    {
        var bytes = File.ReadAllBytes(sqlitePath);
        lock (_gate) TenantFor(licenseKey).RestoreSource = bytes;
    }

    /// <summary>The cloud loses every event of the device after <paramref name="seq"/> (a restored server).</summary>
    public void LoseEventsAfter(string deviceId, long seq)
    {
        lock (_gate)
        {
            var device = _devices.Values.Single(d => d.Id == deviceId);
            device.LastSeq = seq;
            device.Tenant.Events.RemoveAll(e => e.DeviceId == deviceId && e.Seq > seq);
        }
    }

    /// <summary>The next <paramref name="count"/> pushes are taken but their answers are lost (HTTP 503).</summary>
    public void LoseNextAnswers(int count = 1) => Interlocked.Exchange(ref _dropAnswers, count);

    /// <summary>Events of the licence's shop as stored: device id, device seq, event id.</summary>
    public IReadOnlyList<(string DeviceId, long Seq, string EventId)> Events(string licenseKey)
    {
        lock (_gate) return [.. TenantFor(licenseKey).Events.Select(e => (e.DeviceId, e.Seq, e.EventId))];
    }

    /// <summary>How many times each batch id was posted.</summary>
    public IReadOnlyDictionary<string, int> BatchPosts(string licenseKey)
    {
        lock (_gate) return TenantFor(licenseKey).Posts.ToDictionary(p => p.Key, p => p.Value);
    }

    // ------------------------------------------------------------------ routing

    private async Task HandleAsync(HttpContext http)
    {
        var path = http.Request.Path.Value ?? string.Empty;
        var at = path.IndexOf("/api/v", StringComparison.Ordinal);
        var route = at >= 0 && path.Length > at + 8 ? path[(at + 8)..].Trim('/') : path.Trim('/');
        var body = await ReadAsync(http.Request).ConfigureAwait(false);
        var method = http.Request.Method;
        var parts = route.Split('/');
        Answer answer;
        if (route == "sync/doorbell")
        {
            answer = await DoorbellAsync(http).ConfigureAwait(false);
        }
        else
        {
            lock (_gate)
            {
                answer = (method, parts) switch
                {
                    ("POST", ["devices", "enrol"]) => Enrol(Json(body)),
                    ("POST", ["subscription"]) => Plan(Json(body)),
                    ("POST", ["error-reports"]) => Reports(Json(body)),
                    ("POST", ["translation", ..]) => Translation(Json(body), parts),
                    ("POST", ["sync", "push"]) => Authed(http, d => Push(d, body)),
                    ("POST", ["sync", "pull"]) => Authed(http, d => Pull(d, Json(body))),
                    ("POST", ["sync", "feed"]) => Authed(http, d => Feed(d, Json(body))),
                    ("POST", ["sync", "snapshots"]) => Authed(http, d => CreateSnapshot(d, Json(body))),
                    ("PUT", ["sync", "snapshots", var id, "chunks", var n]) => Authed(http, d => Chunk(d, id, n, body, http.Request.Headers["X-Chunk-Sha256"].ToString())),
                    ("POST", ["sync", "snapshots", var id, "commit"]) => Authed(http, d => Commit(d, id, Json(body))),
                    ("GET", ["sync", "snapshots", var id]) => Authed(http, d => SnapshotStatus(d, id)),
                    ("GET", ["sync", "restore"]) => Authed(http, RestoreOffer),
                    ("POST", ["sync", "restores"]) => Authed(http, BuildRestore),
                    ("GET", ["sync", "restores", var id]) => Authed(http, d => Manifest(d, id)),
                    ("GET", ["sync", "restores", var id, "parts", var n]) => Authed(http, d => RestorePart(d, id, n)),
                    ("POST", ["sync", "restores", var id, "complete"]) => Authed(http, d => CompleteRestore(d, id)),
                    ("POST", ["sync", "credentials"]) => Authed(http, _ => Ok(new JsonObject { ["results"] = new JsonArray() })),
                    ("GET", ["sync", "copy"]) => Error(404, "copy.none", "This stand-in holds no master copy."),
                    ("POST", ["pc", "sign-in"] or ["pc", "seat"] or ["pc", "seats", "free"]) =>
                        Error(403, "seat.unavailable", "Seats are not handed out by the local cloud stand-in."),
                    ("POST", ["pc", "drained"]) => Authed(http, _ => Ok(new JsonObject { ["state"] = "drained" })),
                    (_, ["pc", "move", ..]) => Move(method, parts),
                    (_, ["pc", "back", ..]) => Authed(http, _ => Ok(new JsonObject())),
                    _ => Error(404, "route.unknown", $"No {method} {route} on the local cloud stand-in."),
                };
            }
        }

        http.Response.StatusCode = answer.Status;
        foreach (var (name, value) in answer.Headers) http.Response.Headers[name] = value;
        http.Response.ContentType = answer.Bytes is null ? "application/json" : "application/octet-stream";
        await http.Response.Body.WriteAsync(answer.Bytes ?? Encoding.UTF8.GetBytes(answer.Json?.ToJsonString() ?? "{}")).ConfigureAwait(false);
    }

    private Answer Authed(HttpContext http, Func<Device, Answer> work)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : string.Empty;
        return _devices.TryGetValue(token, out var device)
            ? work(device)
            : Error(401, "device.unknown", "This device token is not known to the cloud.");
    }

    // ------------------------------------------------------------------ enrolment and plan

    private Answer Enrol(JsonObject body)
    {
        var key = Str(body, "license_key");
        var machine = Str(body, "machine_id");
        var install = Str(body, "install_id");
        if (key is null || machine is null || install is null || Str(body, "legacy_token") is null)
            return Error(422, "validation.failed", "license_key, machine_id, install_id and legacy_token are required.");
        var tenant = TenantFor(key);
        var device = _devices.Values.FirstOrDefault(d => d.Tenant == tenant && d.MachineId == machine && d.InstallId == install);
        if (device is not null) _devices.Remove(device.Token);
        device = new Device(device?.Id ?? Guid.NewGuid().ToString(), Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
            tenant, machine, install) { LastSeq = device?.LastSeq ?? 0 };
        _devices[device.Token] = device;
        return Ok(new JsonObject
        {
            ["token"] = device.Token,
            ["device"] = new JsonObject { ["id"] = device.Id, ["machine_id"] = machine, ["install_id"] = install },
            ["tenant"] = new JsonObject { ["id"] = tenant.Id, ["name"] = tenant.Name, ["sync_enabled"] = _plans.ContainsKey(key) },
            ["expires_at"] = Stamp(DateTimeOffset.UtcNow.AddDays(30)),
            ["server_time"] = Stamp(DateTimeOffset.UtcNow),
        });
    }

    private Answer Plan(JsonObject body)
    {
        var key = Str(body, "license_key");
        if (key is null || Str(body, "machine_id") is null || Str(body, "legacy_token") is null)
            return Error(422, "validation.failed", "license_key, machine_id and legacy_token are required.");
        var now = DateTimeOffset.UtcNow;
        if (!_plans.TryGetValue(key, out var plan))
        {
            // Unpaid: the licence has no cloud plan, so the cloud is not allowed.
            return Ok(new JsonObject
            {
                ["edition"] = "offline", ["cloud_allowed"] = false, ["sync_enabled"] = false,
                ["subscription"] = null, ["server_time"] = Stamp(now),
            });
        }
        return Ok(new JsonObject
        {
            ["edition"] = "cloud",
            ["cloud_allowed"] = plan.PaidUntil > now,
            ["sync_enabled"] = plan.PaidUntil > now,
            ["subscription"] = new JsonObject
            {
                ["status"] = plan.Status, ["period"] = "month", ["plan"] = "cloud",
                ["paid_until"] = Stamp(plan.PaidUntil), ["grace_until"] = Stamp(plan.PaidUntil.AddDays(7)),
                ["grace_days"] = 7, ["due_soon"] = false, ["locks_licence"] = false,
            },
            ["server_time"] = Stamp(now),
        });
    }

    // ------------------------------------------------------------------ push, pull, feed

    private Answer Push(Device device, byte[] raw)
    {
        var body = Json(raw);
        var batchId = Str(body, "batch_id") ?? string.Empty;
        var tenant = device.Tenant;
        tenant.Posts[batchId] = tenant.Posts.GetValueOrDefault(batchId) + 1;
        if (!string.Equals(Str(body, "device_id"), device.Id, StringComparison.OrdinalIgnoreCase))
            return Error(409, "sync.device_mismatch", "The batch names another device than its token.");
        var digest = Convert.ToHexStringLower(SHA256.HashData(raw));
        if (device.Batches.TryGetValue(batchId, out var earlier))
        {
            return earlier.Digest == digest
                ? new Answer(200, JsonNode.Parse(earlier.Answer)!.AsObject(), null, [("Idempotent-Replayed", "true")])
                : Error(422, "sync.batch_id_reused", "This batch id was used for other events.");
        }

        var events = body["events"]?.AsArray().Select(e => e!.AsObject()).ToList() ?? [];
        if (events.Count > 0 && events[0]["seq"]!.GetValue<long>() > device.LastSeq + 1)
            return Error(409, "sync.seq_gap", "Events of this device are missing before this batch.",
                new JsonObject { ["expected_seq"] = device.LastSeq + 1 });

        var results = new JsonArray();
        foreach (var e in events)
        {
            var id = (Str(e, "event_id") ?? string.Empty).ToLowerInvariant();
            var seq = e["seq"]!.GetValue<long>();
            var known = tenant.Events.FirstOrDefault(x => x.EventId == id);
            if (known is not null)
            {
                results.Add(new JsonObject { ["event_id"] = id, ["status"] = "duplicate", ["server_seq"] = known.ServerSeq });
                device.LastSeq = Math.Max(device.LastSeq, seq);
                continue;
            }
            if (seq <= device.LastSeq)
            {
                results.Add(new JsonObject { ["event_id"] = id, ["status"] = "rejected", ["code"] = "sync.seq_already_used",
                    ["reason"] = "This seq already holds another event." });
                continue;
            }
            var stored = new StoredEvent(tenant.Events.Count + 1, device.Id, seq, id, (JsonObject)e.DeepClone());
            tenant.Events.Add(stored);
            device.LastSeq = seq;
            ToFeed(tenant, stored);
            results.Add(new JsonObject { ["event_id"] = id, ["status"] = "applied", ["server_seq"] = stored.ServerSeq });
        }

        var answer = new JsonObject
        {
            ["batch_id"] = batchId, ["last_seq"] = device.LastSeq, ["results"] = results,
            ["mirror"] = new JsonObject { ["snapshot_required"] = false },
        };
        device.Batches[batchId] = (digest, answer.ToJsonString());
        tenant.Ring();
        // A lost answer: the events are stored, the PC never hears so and sends the batch again.
        return Interlocked.Decrement(ref _dropAnswers) >= 0
            ? Error(503, "network.lost", "The answer was lost on the way.")
            : Ok(answer);
    }

    /// <summary>A changeset of a two-way PC becomes a feed entry once all its parts are in.</summary>
    private static void ToFeed(Tenant tenant, StoredEvent stored)
    {
        if (Str(stored.Event, "type") != "rows.changed" || stored.Event["payload"] is not JsonObject payload
            || payload["format"]?.GetValue<int>() != 2 || payload["writer"] is null)
            return;
        var txn = Str(payload, "txn") ?? stored.EventId;
        if (!tenant.Parts.TryGetValue(txn, out var parts)) tenant.Parts[txn] = parts = [];
        parts.Add(payload);
        if (parts.Count < (payload["parts"]?.GetValue<int>() ?? 1)) return;
        tenant.Parts.Remove(txn);

        var rows = new JsonArray();
        foreach (var row in parts.OrderBy(p => p["part"]?.GetValue<int>() ?? 1).SelectMany(p => p["rows"]!.AsArray()))
        {
            var feedRow = new JsonObject { ["t"] = row!["t"]!.DeepClone() };
            if (row["id"] is { } id) feedRow["id"] = id.DeepClone(); else feedRow["k"] = row["k"]?.DeepClone() ?? new JsonArray();
            feedRow["v"] = Str(row.AsObject(), "op") == "d" ? null : row["v"]?.DeepClone();
            rows.Add(feedRow);
        }
        tenant.Feed.Add(new JsonObject
        {
            ["seq"] = tenant.Feed.Count + 1, ["writer"] = payload["writer"]!.DeepClone(), ["origin"] = txn,
            ["status"] = "applied", ["at"] = Str(stored.Event, "occurred_at") ?? string.Empty,
            ["rows"] = rows, ["refusals"] = new JsonArray(), ["issues"] = new JsonArray(),
        });
    }

    private static Answer Pull(Device device, JsonObject body)
    {
        var cursor = body["cursor"]?.GetValue<long>() ?? 0;
        var limit = (int)(body["limit"]?.GetValue<long>() ?? 200);
        var page = device.Tenant.Events.Where(e => e.ServerSeq > cursor).Take(limit).ToList();
        var events = new JsonArray();
        foreach (var e in page)
        {
            events.Add(new JsonObject
            {
                ["server_seq"] = e.ServerSeq, ["event_id"] = e.EventId, ["device_id"] = e.DeviceId, ["seq"] = e.Seq,
                ["type"] = e.Event["type"]?.DeepClone(), ["aggregate_type"] = e.Event["aggregate_type"]?.DeepClone(),
                ["aggregate_uuid"] = e.Event["aggregate_uuid"]?.DeepClone(), ["occurred_at"] = e.Event["occurred_at"]?.DeepClone(),
                ["occurred_at_utc"] = e.Event["occurred_at_utc"]?.DeepClone(), ["schema_version"] = e.Event["schema_version"]?.DeepClone(),
                ["payload"] = e.Event["payload"]?.DeepClone(),
            });
        }
        return Ok(new JsonObject
        {
            ["events"] = events, ["cursor"] = page.Count > 0 ? page[^1].ServerSeq : cursor,
            ["more"] = device.Tenant.Events.Count(e => e.ServerSeq > cursor) > page.Count, ["settled"] = true,
        });
    }

    private Answer Feed(Device device, JsonObject body)
    {
        var cursor = body["cursor"]?.GetValue<long>() ?? 0;
        var limit = (int)(body["limit"]?.GetValue<long>() ?? 200);
        var tenant = device.Tenant;
        var page = tenant.Feed.Skip((int)Math.Min(cursor, tenant.Feed.Count)).Take(limit).Select(e => e.DeepClone()).ToArray();
        return Ok(new JsonObject
        {
            ["entries"] = new JsonArray(page), ["head"] = tenant.Feed.Count, ["more"] = cursor + page.Length < tenant.Feed.Count,
            ["doorbell"] = new JsonObject { ["url"] = ApiV2 + "/sync/doorbell", ["shop"] = tenant.Id, ["ticket"] = device.Token },
        });
    }

    private async Task<Answer> DoorbellAsync(HttpContext http)
    {
        Task bell;
        Tenant? tenant;
        lock (_gate)
        {
            _devices.TryGetValue(http.Request.Headers["X-QuavaRix-Ticket"].ToString(), out var device);
            tenant = device?.Tenant;
            if (tenant is null || tenant.Id != http.Request.Query["shop"].ToString())
                return Error(401, "doorbell.ticket", "The doorbell ticket is not valid for this shop.");
            if (long.TryParse(http.Request.Query["cursor"], CultureInfo.InvariantCulture, out var cursor) && tenant.Feed.Count > cursor)
                return Ok(new JsonObject { ["moved"] = true });
            bell = tenant.Bell.Task;
        }
        var rang = await Task.WhenAny(bell, Task.Delay(BellWait, http.RequestAborted)).ConfigureAwait(false) == bell;
        return Ok(new JsonObject { ["moved"] = rang });
    }

    // ------------------------------------------------------------------ mirror snapshots

    private Answer CreateSnapshot(Device device, JsonObject body)
    {
        if (_snapshots.Values.Any(s => s.Tenant == device.Tenant && s.Status == "live" && s.DeviceId != device.Id))
            return Error(409, "snapshot.shop_has_data", "Another PC already holds this shop's data on the cloud.");
        var snapshot = new Snapshot(Guid.NewGuid().ToString("N"), device.Tenant, device.Id,
            body["bytes"]!.GetValue<long>(), Str(body, "sha256") ?? string.Empty, ChunkSize);
        _snapshots[snapshot.Id] = snapshot;
        return Ok(StatusOf(snapshot));
    }

    private Answer Chunk(Device device, string id, string n, byte[] chunk, string sha256)
    {
        if (!_snapshots.TryGetValue(id, out var snapshot) || snapshot.DeviceId != device.Id) return Error(404, "snapshot.unknown", "No such snapshot.");
        if (snapshot.Status != "uploading") return Error(409, "snapshot.not_uploading", "This snapshot is no longer being uploaded.");
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(chunk)), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            return Error(422, "snapshot.chunk_sha256_mismatch", "The chunk does not match its SHA-256.");
        snapshot.Chunks[int.Parse(n, CultureInfo.InvariantCulture)] = chunk;
        return Ok(StatusOf(snapshot));
    }

    private Answer Commit(Device device, string id, JsonObject body)
    {
        if (!_snapshots.TryGetValue(id, out var snapshot) || snapshot.DeviceId != device.Id) return Error(404, "snapshot.unknown", "No such snapshot.");
        var count = (int)((snapshot.Bytes + snapshot.ChunkSize - 1) / snapshot.ChunkSize);
        if (Enumerable.Range(0, count).Any(i => !snapshot.Chunks.ContainsKey(i)))
            return Error(409, "snapshot.chunks_missing", "Chunks of this snapshot are missing.");
        var file = Enumerable.Range(0, count).SelectMany(i => snapshot.Chunks[i]).ToArray();
        if (file.Length != snapshot.Bytes || Convert.ToHexStringLower(SHA256.HashData(file)) != snapshot.Sha256
            || Str(body, "sha256") != snapshot.Sha256)
            return Error(422, "snapshot.sha256_mismatch", "The assembled snapshot does not match its SHA-256.");
        // Read in at once: the mirror is live.
        snapshot.File = file;
        snapshot.Status = "live";
        return Ok(StatusOf(snapshot));
    }

    private Answer SnapshotStatus(Device device, string id) =>
        _snapshots.TryGetValue(id, out var snapshot) && snapshot.DeviceId == device.Id
            ? Ok(StatusOf(snapshot))
            : Error(404, "snapshot.unknown", "No such snapshot.");

    private static JsonObject StatusOf(Snapshot s) => new()
    {
        ["snapshot_id"] = s.Id, ["status"] = s.Status, ["chunk_size"] = s.ChunkSize,
        ["chunks_received"] = new JsonArray([.. s.Chunks.Keys.Order().Select(k => (JsonNode)k)]),
    };

    // ------------------------------------------------------------------ restores

    private Answer RestoreOffer(Device device)
    {
        var source = device.Tenant.RestoreSource;
        var held = source is null ? default : Describe(source);
        return Ok(new JsonObject
        {
            ["available"] = source is not null,
            ["shop"] = new JsonObject { ["name"] = device.Tenant.Name },
            ["mirror"] = new JsonObject { ["status"] = source is null ? "empty" : "live", ["rows"] = held.Rows, ["tables"] = held.Tables?.Count ?? 0 },
            ["user_version"] = source is null ? null : held.UserVersion,
            ["this_device_is_followed"] = false,
        });
    }

    /// <summary>What a held copy of the shop is: its data version, each table's rows and digest, and its figures.</summary>
    private static (int UserVersion, JsonObject Tables, long Rows, JsonObject Figures) Describe(byte[] source)
    {
        var temp = Path.Combine(Path.GetTempPath(), "quavarix-cloud-" + Guid.NewGuid().ToString("N") + ".db");
        File.WriteAllBytes(temp, source);
        var tables = new JsonObject();
        var figures = new JsonObject();
        long rows = 0;
        int userVersion;
        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString());
            connection.Open();
            using (var version = connection.CreateCommand())
            {
                version.CommandText = "PRAGMA user_version";
                userVersion = Convert.ToInt32(version.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            foreach (var table in MirrorDigest.Compute(connection).Values)
            {
                tables[table.Name] = new JsonObject { ["rows"] = table.Rows, ["digest"] = table.Digest };
                rows += table.Rows;
            }
            connection.Close();
            foreach (var (name, value) in FinancialSnapshot.Of(temp).Figures)
                figures[name] = Dec.ToInvariant(value);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            File.Delete(temp);
        }
        return (userVersion, tables, rows, figures);
    }

    private Answer BuildRestore(Device device)
    {
        if (device.Tenant.RestoreSource is not { } source)
            return Error(409, "restore.mirror_empty", "QuavaRix Cloud has no copy of this shop yet.");
        var (userVersion, tables, rows, figures) = Describe(source);

        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal, leaveOpen: true)) gzip.Write(source);
        var file = packed.ToArray();
        var parts = file.Chunk(PartSize).ToList();
        var restore = new Restore(Guid.NewGuid().ToString("N"), device.Tenant, parts, new JsonObject
        {
            ["status"] = "ready",
            ["user_version"] = userVersion,
            ["file"] = new JsonObject
            {
                ["bytes"] = file.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(file)), ["part_size"] = PartSize,
                ["parts"] = new JsonArray([.. parts.Select((p, i) => (JsonNode)new JsonObject
                {
                    ["n"] = i, ["bytes"] = p.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(p)),
                })]),
            },
            ["database"] = new JsonObject
            {
                ["bytes"] = source.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(source)), ["rows"] = rows,
                ["tables"] = tables, ["figures"] = figures,
            },
            ["sync"] = new JsonObject { ["as_of_server_seq"] = device.Tenant.Events.Count, ["handover"] = false },
            ["expires_at"] = Stamp(DateTimeOffset.UtcNow.AddHours(1)),
        });
        restore.Manifest["restore_id"] = restore.Id;
        _restores[restore.Id] = restore;
        return Ok((JsonObject)restore.Manifest.DeepClone());
    }

    private Answer Manifest(Device device, string id) =>
        _restores.TryGetValue(id, out var r) && r.Tenant == device.Tenant
            ? Ok((JsonObject)r.Manifest.DeepClone())
            : Error(404, "restore.unknown", "No such restore.");

    private Answer RestorePart(Device device, string id, string n)
    {
        if (!_restores.TryGetValue(id, out var r) || r.Tenant != device.Tenant) return Error(404, "restore.unknown", "No such restore.");
        var part = r.Parts[int.Parse(n, CultureInfo.InvariantCulture)];
        return new Answer(200, null, part, [("X-Part-Sha256", Convert.ToHexStringLower(SHA256.HashData(part)))]);
    }

    private Answer CompleteRestore(Device device, string id)
    {
        if (!_restores.TryGetValue(id, out var r) || r.Tenant != device.Tenant) return Error(404, "restore.unknown", "No such restore.");
        r.Manifest["status"] = "completed";
        return Ok(new JsonObject
        {
            ["restore_id"] = r.Id,
            ["sync"] = new JsonObject
            {
                ["tenant_id"] = device.Tenant.Id, ["device_id"] = device.Id, ["base_seq"] = device.LastSeq,
                ["pull_cursor"] = device.Tenant.Events.Count, ["handover"] = false, ["previous_device_id"] = null,
            },
        });
    }

    // ------------------------------------------------------------------ plain answers

    private Answer Reports(JsonObject body)
    {
        if (Str(body, "license_key") is null || Str(body, "machine_id") is null || Str(body, "legacy_token") is null)
            return Error(422, "validation.failed", "license_key, machine_id and legacy_token are required.");
        var codes = new JsonArray();
        foreach (var report in body["reports"]?.AsArray() ?? [])
        {
            _reports.Add((JsonObject)report!.DeepClone());
            codes.Add("ER-" + _reports.Count.ToString("D5", CultureInfo.InvariantCulture));
        }
        return Ok(new JsonObject { ["codes"] = codes });
    }

    private static Answer Translation(JsonObject body, string[] parts) => parts switch
    {
        ["translation", "payment-info"] => Ok(new JsonObject
        {
            ["price"] = 0, ["currency"] = "PKR", ["uses"] = 0, ["account_title"] = "", ["account_number"] = "",
            ["bank_name"] = "", ["whatsapp"] = "",
        }),
        // No translation key is ever sold here: every key is refused.
        _ => Error(403, "translation.key_invalid", "This translation key is not valid."),
    };

    private static Answer Move(string method, string[] parts) => (method, parts) switch
    {
        ("POST", ["pc", "move"]) => Ok(new JsonObject
        {
            ["move"] = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["token"] = Guid.NewGuid().ToString("N"), ["state"] = "open" },
            ["shop"] = new JsonObject { ["name"] = "Shop" },
        }),
        ("GET", ["pc", "move", var id]) => Ok(new JsonObject { ["move"] = new JsonObject { ["id"] = id, ["state"] = "open", ["received"] = 0 } }),
        _ => Error(409, "move.unavailable", "The local cloud stand-in does not take shops over."),
    };

    // ------------------------------------------------------------------ helpers

    private Tenant TenantFor(string licenseKey)
    {
        if (!_tenants.TryGetValue(licenseKey, out var tenant))
            _tenants[licenseKey] = tenant = new Tenant(Guid.NewGuid().ToString(), "Shop " + (_tenants.Count + 1).ToString(CultureInfo.InvariantCulture));
        return tenant;
    }

    private static async Task<byte[]> ReadAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer).ConfigureAwait(false);
        return buffer.ToArray();
    }

    private static JsonObject Json(byte[] body) =>
        body.Length == 0 ? new JsonObject() : JsonNode.Parse(body) as JsonObject ?? new JsonObject();

    private static string? Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string Stamp(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static Answer Ok(JsonObject body) => new(200, body, null, []);

    private static Answer Error(int status, string code, string message, JsonObject? details = null) =>
        new(status, new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["details"] = details },
        }, null, []);

    private sealed record Answer(int Status, JsonObject? Json, byte[]? Bytes, IReadOnlyList<(string Name, string Value)> Headers);

    private sealed record Subscription(string Status, DateTimeOffset PaidUntil);

    private sealed record StoredEvent(long ServerSeq, string DeviceId, long Seq, string EventId, JsonObject Event);

    private sealed class Tenant(string id, string name)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public List<StoredEvent> Events { get; } = [];
        public List<JsonObject> Feed { get; } = [];
        public Dictionary<string, List<JsonObject>> Parts { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, int> Posts { get; } = new(StringComparer.Ordinal);
        public byte[]? RestoreSource { get; set; }
        public TaskCompletionSource Bell { get; private set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Wakes every doorbell waiting on this shop.</summary>
        public void Ring()
        {
            var rung = Bell;
            Bell = new(TaskCreationOptions.RunContinuationsAsynchronously);
            rung.TrySetResult();
        }
    }

    private sealed class Device(string id, string token, Tenant tenant, string machineId, string installId)
    {
        public string Id { get; } = id;
        public string Token { get; } = token;
        public Tenant Tenant { get; } = tenant;
        public string MachineId { get; } = machineId;
        public string InstallId { get; } = installId;
        public long LastSeq { get; set; }
        public Dictionary<string, (string Digest, string Answer)> Batches { get; } = new(StringComparer.Ordinal);
    }

    private sealed class Snapshot(string id, Tenant tenant, string deviceId, long bytes, string sha256, int chunkSize)
    {
        public string Id { get; } = id;
        public Tenant Tenant { get; } = tenant;
        public string DeviceId { get; } = deviceId;
        public long Bytes { get; } = bytes;
        public string Sha256 { get; } = sha256;
        public int ChunkSize { get; } = chunkSize;
        public Dictionary<int, byte[]> Chunks { get; } = [];
        public string Status { get; set; } = "uploading";
        public byte[]? File { get; set; }
    }

    private sealed record Restore(string Id, Tenant Tenant, IReadOnlyList<byte[]> Parts, JsonObject Manifest);
}
