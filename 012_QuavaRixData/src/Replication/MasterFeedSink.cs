using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>Master side: the apply session's change set is appended to the change feed in the same transaction as the apply.
/// Server-sourced changes (<c>Writer = 0</c>) are appended too — they are updates from another branch the other devices must
/// see; every reader ignores its own writer's entries.</summary>
public sealed class MasterFeedSink : IChangeSink
{
    /// <summary>
    /// Stateless, so one shared instance serves every session.
    /// </summary>
    public static readonly MasterFeedSink Instance = new();

    // A device's session stamps server flats with writer 0, but the tenant this connection is serving knows the live writer (decision 17).
    public long WriterOf(DbSession session) => Postgres.TenantWrite.Current?.Writer ?? 0;

    public void Accept(DbSession session, ChangeSet changes)
    {
        // A MasterNote-carrying session is the relay applying a two-way event: its change set is the relayable stub and the
        // feed entry takes the note's origin, status, refusals and issues. A bare change set is a server-sourced apply and is
        // checked for branch ownership first.
        var note = session.SyncNote as MasterNote;
        // A relay apply with a note always appends, even with no rows, because the note's status
        // and refusals must still reach the devices.
        if (note is null && changes.Rows.Count == 0) return; // a no-change apply appends nothing: no ghost seq (T.7)
        var pg = session.Backend as PgBackend ?? throw new NotSupportedException("The master copy runs on PostgreSQL.");
        if (note is null) CheckOwnership(session, changes);
        var rows = new List<FeedRow>(changes.Rows.Count);
        // Keys are lowercased table names plus row identity, so a note row that differs from a
        // carried row only by case is not added twice.
        var carried = new HashSet<(string, string)>();
        foreach (var r in changes.Rows) // single point of enumeration: the promoter applies exactly the rows the feed carries
        {
            // Deletes carry null values; readers take a null value set to mean that row is
            // removed.
            rows.Add(r.Op == RowOp.Delete ? new FeedRow(r.Table, r.Id, r.Key, null) : new FeedRow(r.Table, r.Id, r.Key, r.Values));
            carried.Add((r.Table.ToLowerInvariant(), r.Ident));
        }
        if (note is not null)
        {
            // The note's rows not already carried ride the feed with their current stored values.
            var shapes = SyncSchema.Of(pg);
            foreach (var r in note.Change.Rows)
            {
                // Add returns false for a row already carried, which keeps the applied version and
                // skips the copy read back from storage.
                if (!carried.Add((r.Table.ToLowerInvariant(), r.Ident))) continue;
                var shape = shapes.Find(r.Table);
                if (shape is null) continue;
                // Per-device presentation settings are that device's own, not a fleet-wide write.
                if (shape.Name.Equals("settings", StringComparison.OrdinalIgnoreCase)
                    && SyncTables.IsDeviceSetting(r.Values.GetValueOrDefault("key") as string)) continue;
                // Values are read back after the apply, so the feed carries the row as the master
                // now stores it, not as the device sent it.
                rows.Add(new FeedRow(shape.Name, r.Id, r.Key, RowStore.Read(pg, shape, r.Id, r.Key, forUpdate: false)));
            }
        }
        // The seq is left 0 here and set only by Append; a note supplies the device's writer and
        // transaction id as origin, otherwise the status is "master".
        var entry = new FeedEntry(0, note?.Change.Writer ?? changes.Writer, note?.Change.Txn, note?.Status ?? "master",
            LegacyDates.ToIso(session.Database.Clock.LocalNow), rows, note?.Refusals ?? [], note?.Issues ?? []);
        var seq = MasterFeed.Append(session, entry);
        if (note is not null) note.Seq = seq;
        // The durable outbox's pending rows are acked once the change is on the feed.
        if (session.TableExists("v2_sync_outbox"))
            session.Execute("UPDATE v2_sync_outbox SET status = 'acked', acked_at = @at WHERE status = 'pending'",
                new { at = session.Database.Clock.Now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// Throwing here aborts the surrounding apply transaction, so a refused change set leaves
    /// neither the data nor the feed changed.
    /// </summary>
    private static void CheckOwnership(DbSession session, ChangeSet changes)
    {
        // A branch device's own file is authoritative for its rows (server_master.md §4.2: invoices, drawer movements). Edits to
        // rows owned by another branch are refused here. INSERTs carry no id and pass.
        var owned = changes.Rows.Where(r => r.Id is not null && SyncTables.BranchOwned.Contains(r.Table)).ToList();
        if (owned.Count == 0) return;
        var registry = WriterRegistry.Read(session);
        var writer = registry.Find(changes.Writer);
        // Writers missing from the registry skip the check entirely, so their branch-owned edits
        // are not refused.
        if (writer is null) return; // web/unregistered writers are not branch devices
        foreach (var row in owned)
        {
            // A cross-branch payment's link may be changed by either branch.
            if (registry.BranchOfRow(row.Id!.Value) is { } branch && branch != writer.Branch
                && !SyncTables.IsCrossBranchPayment(row.Table, row))
                throw new InvalidOperationException(
                    $"{row.Table} #{row.Ident} belongs to branch {branch.ToString(CultureInfo.InvariantCulture)}; {writer.Display} may not change it.");
        }
    }
}
