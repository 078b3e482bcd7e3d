using System.Text.Json;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>
/// One relayed device event as fetched from the router: <see cref="PayloadJson"/> is the device's sync-upload change-set line
/// exactly as uploaded, <see cref="EventId"/> the device's export id.
/// </summary>
public sealed record InboundEvent(long ServerSeq, string DeviceId, string EventId, string Type, string PayloadJson);

/// <summary>Status vocabulary is router-facing and frozen: <c>seen</c>, <c>ignored</c>, <c>waiting_for_parts</c>, <c>applied</c>, <c>bad</c>.</summary>
public sealed record RelayResult(long ServerSeq, string Status, ApplyResult? Applied = null, string? Txn = null, string? Message = null);

/// <summary>
/// The relay state machine's ordering half (protocol /90 §3 applies /108 §2): events are applied strictly in <c>server_seq</c>
/// order, and a change set that arrives in parts is applied once, assembled, after the part that completes it (T.13: a partially
/// applied change set is a forbidden master state). An already-seen cursor is reported as <c>seen</c>: replays are no-ops (T.16).
/// </summary>
/// <remarks>
/// The inbound cursor moves past every event that is handled, whatever its outcome; a <c>bad</c> event carries its reason in
/// the result.
/// </remarks>
public static class MasterRelay
{
    /// <summary>
    /// These strings are sent to the router as they stand; renaming any of them changes the
    /// protocol.
    /// </summary>
    public const string Seen = "seen";
    public const string Ignored = "ignored";
    public const string Waiting = "waiting_for_parts";
    public const string Applied = "applied";
    public const string Bad = "bad";

    public static IReadOnlyList<RelayResult> Apply(AgroDatabase master, IReadOnlyList<InboundEvent> events, IMasterRules rules)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(events);
        var results = new List<RelayResult>();
        var cursor = master.Read<long>(MasterFeed.InboundSeq);
        // Events are sorted here, so a batch handed over out of order is still applied by
        // server_seq.
        foreach (var e in events.OrderBy(e => e.ServerSeq))
        {
            if (e.ServerSeq <= cursor) { results.Add(new RelayResult(e.ServerSeq, Seen)); continue; }
            var result = One(master, e, rules);
            results.Add(result);
            // The cursor moves even for ignored, bad or waiting events, so each event is handled
            // once; a bad event is never retried.
            cursor = e.ServerSeq;
            // Each event's cursor is saved in its own write, so a crash partway through a batch
            // replays only the events not yet recorded.
            using (new TenantWrite(0, "sync.relay").Begin())
                master.Write(session => MasterFeed.SetInboundSeq(session, e.ServerSeq));
        }
        return results;
    }

    private static RelayResult One(AgroDatabase master, InboundEvent e, IMasterRules rules)
    {
        // Only format 2 row changes are relayed; anything else is accepted and skipped rather than
        // reported as bad.
        if (e.Type != "rows.changed" || !IsFormat2(e.PayloadJson))
            return new RelayResult(e.ServerSeq, Ignored);
        ChangeSet.Part part;
        try { part = ChangeSet.ParsePart(e.PayloadJson); }
        catch (Exception x) when (x is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        { return new RelayResult(e.ServerSeq, Bad, Message: x.Message); }

        ChangeSet? change;
        if (part.Parts == 1)
        {
            change = new ChangeSet { Txn = part.Txn, Writer = part.Writer, Rows = part.Rows };
        }
        else
        {
            // The writer is clamped to the 0 to 8191 range TenantWrite is given, so an
            // out-of-range writer still gets a tenant.
            using (new TenantWrite(Math.Clamp(part.Writer, 0, 8191), "sync.parts").Begin())
                change = master.Write(session =>
                {
                    // DO NOTHING turns a redelivered part into a no-op, so duplicates cannot make
                    // Assemble see the same part twice.
                    session.Execute(
                        "INSERT INTO sqlite_sync_parts (txn, part, parts, writer, device, payload) VALUES (@txn, @part, @parts, @writer, @device, @payload) ON CONFLICT (txn, part) DO NOTHING",
                        new { txn = part.Txn, part = part.Number, parts = part.Parts, writer = part.Writer, device = e.DeviceId, payload = e.PayloadJson });
                    var found = session.Query("SELECT payload FROM sqlite_sync_parts WHERE txn = @txn ORDER BY part", new { txn = part.Txn })
                        .Select(r => ChangeSet.ParsePart(r.TextOrEmpty("payload"))).ToList();
                    return ChangeSet.Assemble(found);
                });
            // Null from Assemble means parts are still missing; the staged rows are kept for the
            // event that completes the set.
            if (change is null) return new RelayResult(e.ServerSeq, Waiting, Txn: part.Txn);
        }

        var applied = MasterApplier.Apply(master, change, device: e.DeviceId, rules);
        // Parts are deleted only after the apply returns, so a failed apply leaves them staged.
        if (part.Parts > 1) // completed: the assembled change set is applied; the staged parts are spent
            using (new TenantWrite(Math.Clamp(part.Writer, 0, 8191), "sync.parts").Begin())
                master.Write(session => session.Execute("DELETE FROM sqlite_sync_parts WHERE txn = @txn", new { txn = change.Txn }));
        return new RelayResult(e.ServerSeq, Applied, applied, change.Txn);
    }

    private static bool IsFormat2(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("format", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var f) && f == 2;
        }
        catch (JsonException) { return false; }
    }
}
