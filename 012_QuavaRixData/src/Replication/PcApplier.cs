using System.Globalization;
using System.Text;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data.Postgres;
using Npgsql;

namespace QuavaRix.Data.Replication;

/// <summary>Applies a read of the replication feed to the shop's database: from somewhere someone
/// went on after the shop's own copy, to its end, in order, as one transaction.</summary>
public static class PcApplier
{
    // For tests only: runs after each entry has been applied, with that entry's sequence number.
    internal static Action<long>? AfterEntry { get => AfterEntryHook.Value; set => AfterEntryHook.Value = value; }
    /// <summary>
    /// AsyncLocal keeps the hook scoped to the flow that set it, so parallel tests do not see one
    /// another's hook.
    /// </summary>
    private static readonly AsyncLocal<Action<long>?> AfterEntryHook = new();

    /// <summary>Brings a PC up to <paramref name="entries"/> — whatever the cursor leaves
    /// past the shop's own copy — and returns what it did. The route keeps nothing a retry
    /// would need: the caller pages down from the PC's cursor and presents one page a call,
    /// and each page is a self-contained read of the feed.</summary>
    public static Result Apply(AgroDatabase pc, IReadOnlyList<FeedEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentNullException.ThrowIfNull(entries);
        // Every row goes down uncaptured: a downloaded change must not be captured
        // again as if this PC made it, or it would be offered to the cloud as its own work.
        var result = pc.WriteUncaptured(session => ApplyIn(session, entries));
        // The writers rows the feed just wrote decide the capture mode a running PC
        // already lifted; without this, the change reaches this terminal at the next start.
        if (result.Tables.Contains("v2_writers", StringComparer.OrdinalIgnoreCase)) pc.ReloadCaptureMode();
        return result;
    }

    private static Result ApplyIn(DbSession session, IReadOnlyList<FeedEntry> entries)
    {
        var pg = session.Backend as PgBackend
                 ?? throw new NotSupportedException("Two-way sync needs the shop's database on PostgreSQL.");
        // A terminal refuses to apply a feed it may no longer have: the
        // marker says this copy must come from the cloud again first.
        var warning = TwoWayState.NeedsDownload(session);
        if (warning != null)
            throw new InvalidOperationException(
                $"This copy must be downloaded from the cloud again before it can sync ({warning}).");

        // What this PC has applied so far. A feed read always starts where
        // this cursor stands, so anything else is a broken page — refuse it
        // whole, and write nothing.
        var cursor = TwoWayState.FeedCursor(session);
        // Duplicates and stale re-reads of entries the PC already applied drop out here. The order
        // is then taken from Seq, not from the order the list arrived in.
        var ordered = entries.Where(e => e.Seq > cursor).OrderBy(e => e.Seq).ToList();
        if (ordered.Count == 0) return new Result(0, cursor, 0, 0, Array.Empty<string>(), Array.Empty<FeedEntry>());
        // Entries at or below the cursor were filtered out above, so the first one left must be
        // exactly cursor + 1. A page holding only already-applied entries returns early with
        // nothing written.
        if (ordered[0].Seq != cursor + 1)
            throw new InvalidOperationException(
                $"The feed jumped from {cursor.ToString(CultureInfo.InvariantCulture)} to {ordered[0].Seq.ToString(CultureInfo.InvariantCulture)}: an entry is missing; nothing was applied.");

        var schema = SyncSchema.Of(pg);
        var pending = Pending.Load(session);
        var parents = Parents(session, schema);
        var collisions = new Collisions(session, pg, pending);

        // Restore order (feed.md): the foreign keys' checks step behind the
        // whole page, so one entry can carry a changeset that is consistent
        // only whole; a reference that still dangles at commit refuses it.
        session.Execute("SET CONSTRAINTS ALL DEFERRED");
        var entriesApplied = 0;
        var held = 0;
        var touched = new SortedSet<string>(StringComparer.Ordinal);
        // The entries that answered this PC's own batches, returned so the
        // caller can act on them (decide.md).
        var matched = new List<FeedEntry>();
        foreach (var entry in ordered)
        {
            // Each entry must follow the one before it: a gap is a broken page.
            if (entry.Seq != cursor + 1)
                throw new InvalidOperationException(
                    $"The feed skipped from {cursor.ToString(CultureInfo.InvariantCulture)} to {entry.Seq.ToString(CultureInfo.InvariantCulture)}; nothing was applied.");
            // An entry that came back as one of this PC's own batches answers
            // it: its changes are no longer pending (decide.md).
            if (entry.Origin is { } gave && pending.Answer(gave))
            {
                session.Execute(
                    "UPDATE v2_sync_changes SET matched_seq = @seq, outcome = @status WHERE txn = @origin",
                    new { seq = entry.Seq, status = entry.Status, origin = gave });
                matched.Add(entry);
            }
            collisions.Begin(entry);
            foreach (var row in entry.Rows)
            {
                collisions.Writing(row);
                if (ApplyRow(session, pg, schema, row, pending, parents, entry.Seq, collisions))
                    held++;
                touched.Add(row.Table);
            }
            cursor = entry.Seq;
            AfterEntry?.Invoke(entry.Seq);
        }
        // Clearing the rows-ahead set means a held row released below can only be explained by a
        // pending change, never by a row of the last entry.
        collisions.Begin(null);
        // Rows held by earlier pages whose parents have now arrived land too; the rest stay held (feed.md, "held").
        held += ReleaseHeld(session, pg, schema, pending, parents, collisions);

        // One transaction and one cursor.
        TwoWayState.SetCursor(session, cursor);
        // The applied time is written in the same transaction as the cursor, so a refused page
        // leaves both unchanged.
        TwoWayState.Set(session, "sync.feed.applied_at", LegacyDates.ToIso(session.Database.Clock.LocalNow));

        // Applying just wrote a batch of rows through the backend, so what the terminal's
        // open screens were lifted on (refresh.md) is stale; saying so here, once per page,
        // lets them refresh.
        session.ChangedTables = touched.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new Result(ordered.Count, cursor, matched.Count, held, touched.ToList(), matched);
    }

    /// <summary>Puts one changed row down, with this PC's own pending changes to the same row
    /// laid over the downloaded one (sync/decide.md), or holds it when it cannot land yet.
    /// Returns whether the row was held.</summary>
    private static bool ApplyRow(DbSession session, PgBackend pg, SyncSchema schema, FeedRow row,
        Pending pending, IReadOnlyDictionary<string, List<(string Table, string Column)>> parents, long seq,
        Collisions collisions)
    {
        var shape = schema.Find(row.Table)
                    ?? throw new InvalidOperationException(
                        $"The cloud sent rows of '{row.Table}', which this PC's database does not have: update QuavaRix here.");

        // A DEVICE setting is by definition of THIS machine's own hardware: another station's is
        // unreadable here, and writing it down would swap this station's printer for the other's.
        if (shape.Name.Equals("settings", StringComparison.OrdinalIgnoreCase)
            && SyncTables.IsDeviceSetting((row.Values?.GetValueOrDefault("key") ?? row.Key?.FirstOrDefault()) as string))
            return false;

        // A credential of a user whose own change is still queued on this device is not
        // put down yet: a later page brings it once the queue has drained.
        if (shape.Name.Equals("v2_user_credentials", StringComparison.OrdinalIgnoreCase)
            && row.Id is { } credentialUser
            && CredentialChannel.IsQueued(session, credentialUser))
            return false;

        // The row arrives: if an earlier page set it ASIDE (feed.md, "held"),
        // this page's copy replaces it; one that still cannot land is set
        // aside again.
        session.Execute("DELETE FROM v2_sync_held WHERE tbl = @t AND ident = @i", new { t = shape.Name, i = row.Ident });

        // Pending changes are looked up by the row's identifier. Those from batches already
        // answered earlier in this page are excluded, because Answer removed them from the open
        // set.
        var target = Overlay(shape, row.Values, pending.For(shape.Name, row.Ident), out var hold);
        // A row is held in two cases. One is when a pending update found no row beneath it. The
        // other is when the row ends absent while an open change of this PC still points at it
        // through a single-column foreign key.
        if (hold || (target is null && pending.NeedsRow(shape, row.Id, row.Key, parents)))
        {
            session.Execute(
                "INSERT INTO v2_sync_held (tbl, ident, seq, image) VALUES (@t, @i, @seq, @image)",
                new
                {
                    t = shape.Name,
                    i = row.Ident,
                    seq,
                    image = row.Values is null ? null : Image(row)
                });
            return true;
        }
        collisions.Write(shape, row.Id, row.Key, target);
        return false;
    }

    /// <summary>What a row ends up as once this PC's pending changes to it are laid over the
    /// cloud's image: an insert replaces the image, a delete removes it, and any other change
    /// moves only the columns it read, accumulating columns by their deltas. A null result means
    /// the row ends absent; `hold` means a change found no row to apply to and waits.</summary>
    internal static Dictionary<string, object?>? Overlay(TableShape shape,
        IReadOnlyDictionary<string, object?>? image, IReadOnlyList<RowChange> mine, out bool hold)
    {
        hold = false;
        // A case-insensitive image, like every row this PC writes with: what
        // each change read is what its own row holds beneath it.
        var target = image is null
            ? null
            : new Dictionary<string, object?>(image, StringComparer.OrdinalIgnoreCase);
        foreach (var change in mine)
            switch (change.Op)
            {
                case RowOp.Insert:
                    // An image, whatever came before.
                    target = new Dictionary<string, object?>(change.Values, StringComparer.OrdinalIgnoreCase);
                    break;
                case RowOp.Delete:
                    // A later insert in the list can bring the row back, so a delete here does not
                    // end the loop.
                    target = null;
                    break;
                default:
                    // The cloud deleted the row this PC's change reads: the
                    // pending change under it waits.
                    if (target is null) { hold = true; return null; }
                    // Only the columns the change moves are laid over the row;
                    // an accumulating column takes the change's delta on what it holds now.
                    foreach (var (col, was) in change.Old ?? new Dictionary<string, object?>())
                    {
                        var now = change.Values.GetValueOrDefault(col);
                        // Accumulator columns merge by delta instead of taking this PC's value.
                        // Otherwise the cloud's concurrent increments would be lost under the
                        // local overwrite.
                        target[col] = SyncTables.ClassOf(shape.Name, col) == ColumnClass.Accumulator
                            ? SyncValues.Accumulate(target.GetValueOrDefault(col), was, now,
                                change.Delta?.GetValueOrDefault(col))
                            : now;
                    }
                    break;
            }
        return target;
    }

    private static void Write(PgBackend pg, TableShape shape, long? id, IReadOnlyList<object?>? key,
        Dictionary<string, object?>? target)
    {
        if (target is null) RowStore.Delete(pg, shape, id, key); else RowStore.Upsert(pg, shape, target);
    }

    /// <summary>Goes over the held rows: those that can land now are written and leave the
    /// held set (their images are on disk, and the pending changes over them may have moved
    /// since they were held). The rest stay, and are counted.</summary>
    private static int ReleaseHeld(DbSession session, PgBackend pg, SyncSchema schema, Pending pending,
        IReadOnlyDictionary<string, List<(string Table, string Column)>> parents, Collisions collisions)
    {
        var held = 0;
        // Ordering by seq releases held rows in the order they were first held, so a parent held
        // earlier lands before its children held later.
        foreach (var r in session.Query(
                     "SELECT tbl, ident, image FROM v2_sync_held ORDER BY seq, tbl, ident"))
        {
            var table = r.TextOrEmpty("tbl");
            var ident = r.TextOrEmpty("ident");
            // Held rows of a table this PC's schema no longer has are skipped. They are left in
            // place and not counted.
            if (schema.Find(table) is not { } shape) continue;
            var (id, key) = Parse(shape, ident);
            // A held row saved with no image was a cloud delete, so its target comes only from the
            // pending changes.
            var image = r.Text("image") is { } json
                ? ChangeSet.ReadValues(JsonDocument.Parse(json).RootElement)
                : null;
            var target = Overlay(shape, image, pending.For(shape.Name, ident), out var hold);
            if (hold || (target is null && pending.NeedsRow(shape, id, key, parents)))
                held++;
            else
            {
                collisions.Write(shape, id, key, target);
                session.Execute("DELETE FROM v2_sync_held WHERE tbl = @t AND ident = @i",
                    new { t = table, i = ident });
            }
        }
        return held;
    }

    private static (long? Id, IReadOnlyList<object?>? Key) Parse(TableShape shape, string ident)
    {
        if (shape.IdColumn is not null)
            return (long.Parse(ident, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture), null);
        using var arr = JsonDocument.Parse(ident);
        return (null, arr.RootElement.EnumerateArray().Select(WireValue.Read).ToList());
    }

    /// <summary>One feed row's column images as one compact JSON object: what the held set
    /// keeps, on the same spelling the sender puts down (`ChangeSet.AppendValues`).</summary>
    private static string Image(FeedRow row)
    {
        var sb = new StringBuilder();
        ChangeSet.AppendValues(sb, row.Values);
        return sb.ToString();
    }

    /// <summary>Rebuilt each page: for each referenced table, which tables and columns reference
    /// it, so that a held row knows its dependants and a change of this PC knows which rows it
    /// points at (sync/feed.md).</summary>
    private static Dictionary<string, List<(string Table, string Column)>> Parents(
        DbSession session, SyncSchema schema)
    {
        var map = new Dictionary<string, List<(string Table, string Column)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in schema.Tables)
        foreach (var fk in SchemaInfo.ForeignKeys(session, t.Name))
        {
            // Multi-column foreign keys are skipped, so a row whose only dependants reference it
            // through several columns is never held for them.
            if (fk.From.Count != 1) continue; // only single-column references are followed
            if (!map.TryGetValue(fk.Table, out var deps)) deps = map[fk.Table] = new List<(string, string)>();
            deps.Add((t.Name, fk.From[0]));
        }
        return map;
    }

    /// <summary>What a page did: the entries it carried, the cursor now standing, how many of this PC's own batches
    /// were answered (decide.md), the rows it set aside to wait, the tables the batch wrote, and the entries that
    /// answered — handed back with the page instead of read back afterwards.</summary>
    public sealed record Result(int Entries, long Cursor, int Matched, int Held, IReadOnlyList<string> Tables,
        IReadOnlyList<FeedEntry> Answered);

    /// <summary>Puts a page's rows down where a unique index may stand in the way (feed.md: restore order). A row of
    /// this PC that holds the value, and that a pending change of this PC or a row still ahead in the same entry
    /// accounts for, has a text column of the index set aside (`value ~sync key`) so the downloaded row can land.
    /// A collision nothing explains refuses the whole transaction, which leaves the cursor unmoved.</summary>
    private sealed class Collisions(DbSession session, PgBackend pg, Pending pending)
    {
        // Per table, its unique indexes whose every column is one of the row's and which are not the table's own key.
        private readonly Dictionary<string, IReadOnlyList<IReadOnlyList<string>>> _uniques = new(StringComparer.OrdinalIgnoreCase);

        // The rows of the entry being put down that have not been written yet, as (table, identifier).
        private readonly HashSet<(string Table, string Ident)> _ahead = new();
        private int _savepoints;

        public void Begin(FeedEntry? entry)
        {
            _ahead.Clear();
            // Table names are lowered to match how StepAside and Pending build their keys, because
            // feed rows may spell them differently.
            foreach (var r in entry?.Rows ?? [])
                _ahead.Add((r.Table.ToLowerInvariant(), r.Ident));
        }

        /// <summary>This row is being put down now: it no longer counts as one ahead in its entry.</summary>
        public void Writing(FeedRow row)
        {
            _ahead.Remove((row.Table.ToLowerInvariant(), row.Ident));
        }

        /// <summary>Puts the row down inside a savepoint; when a unique index refuses it, the values in the way are set
        /// aside and the row is tried again, up to four times.</summary>
        public void Write(TableShape shape, long? id, IReadOnlyList<object?>? key, Dictionary<string, object?>? target)
        {
            // A delete, or a table with no extra unique index, cannot clash, so it is written
            // directly without a savepoint.
            if (target is null || Uniques(shape).Count == 0) { PcApplier.Write(pg, shape, id, key, target); return; }
            // At most five tries (step 0 to 4). A unique clash on the fifth try, or one where
            // nothing could be set aside, is rethrown and fails the whole transaction.
            for (var step = 0; ; step++)
                try { session.Savepoint("quavarix_feed_row_" + (++_savepoints).ToString(CultureInfo.InvariantCulture), () => PcApplier.Write(pg, shape, id, key, target)); break; }
                catch (Exception e) when (DbErrors.ConstraintOf(e) == DbErrors.ConstraintKind.Unique && step < 4 && StepAside(shape, id, key, target))
                {
                    // stepped aside — the next savepoint runs the very same row
                }
        }

        /// <summary>Sets aside the values of this PC's rows that hold what this row is about to take under one of the
        /// table's unique indexes, returning whether anything was set aside.</summary>
        private bool StepAside(TableShape shape, long? id, IReadOnlyList<object?>? key, Dictionary<string, object?> target)
        {
            var stepped = false;
            foreach (var parts in Uniques(shape))
            {
                // A NULL in any part never collides.
                if (parts.Any(p => target.GetValueOrDefault(p) is null)) continue;
                foreach (var (otherId, otherKey) in RowStore.Holding(pg, shape, parts, target))
                {
                    var heldBy = RowKey.Of(otherId, otherKey);
                    // The holder must be explained: by a pending change of this PC, or by a row still ahead in this entry.
                    if (pending.For(shape.Name, heldBy).Count == 0 && !_ahead.Contains((shape.Name.ToLowerInvariant(), heldBy)))
                        throw new InvalidOperationException(
                            $"The cloud's {shape.Name} #{RowKey.Of(id, key)} collides with this PC's {shape.Name} #{heldBy} on {string.Join(", ", parts)}, " +
                            "and no change of this PC explains it: this copy differs from the cloud's and must be downloaded again.");
                    // The first text part of the index that this row gives a string.
                    var column = parts.FirstOrDefault(p => shape.Types.GetValueOrDefault(p) == "text" && target.GetValueOrDefault(p) is string);
                    // No text part to set aside: nothing can give way.
                    if (column is null)
                        throw new InvalidOperationException(
                            $"This PC's {shape.Name} #{heldBy} holds the {string.Join(", ", parts)} the cloud gave {shape.Name} #{RowKey.Of(id, key)}, and that value cannot be set aside.");
                    // The set-aside value keeps the downloaded text and appends the holder's
                    // identifier. For example "Seeds" held by row 17 becomes "Seeds ~sync 17",
                    // which stays distinct per holder.
                    var word = (string)target[column]! + " ~sync " + heldBy;
                    RowStore.Update(pg, shape, otherId, otherKey, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [column] = word });
                    stepped = true;
                }
            }
            return stepped;
        }

        /// <summary>The unique indexes on a synced table that are not its own key, as column names (computed once per
        /// table, cached).</summary>
        private IReadOnlyList<IReadOnlyList<string>> Uniques(TableShape shape)
        {
            if (_uniques.TryGetValue(shape.Name, out var found)) return found;
            var keys = new HashSet<string>(shape.Keys, StringComparer.OrdinalIgnoreCase);
            // Indexes whose columns are all key columns are left out, because an upsert on the key
            // handles them. So is any index with a column the synced shape lacks, such as an
            // expression index with an empty column name.
            return _uniques[shape.Name] = [
                .. SchemaInfo.Indexes(session, shape.Name)
                    .Where(i => i.Unique && i.Columns.Count > 0 && i.Columns.All(c => c.Length > 0 && shape.HasColumn(c))
                                && !i.Columns.All(keys.Contains))
                    .Select(i => i.Columns.ToList())];
        }
    }

    /// <summary>This PC's own changes that no feed entry has answered yet, indexed by row and by table (decide.md).</summary>
    internal sealed class Pending
    {
        /// <summary>Batches still open: awaited and unanswered.</summary>
        private readonly HashSet<string> _open = new(StringComparer.Ordinal);

        /// <summary>Awaited changes of one row, each with its own batch's id.</summary>
        private readonly Dictionary<(string Table, string Ident), List<(string Origin, RowChange Change)>> _byRow = new();

        /// <summary>Awaited changes of one table: which rows a reference to it could mean.</summary>
        private readonly Dictionary<string, List<(string Origin, RowChange Change)>> _byTable = new(StringComparer.OrdinalIgnoreCase);

        private Pending(IEnumerable<(string Txn, ChangeSet Set)> changes)
        {
            foreach (var (txn, set) in changes)
            {
                _open.Add(txn);
                foreach (var row in set.Rows)
                {
                    // The row key lowers only the table name. Idents must match exactly, just as
                    // they do in For.
                    var key = (row.Table.ToLowerInvariant(), row.Ident);
                    if (!_byRow.TryGetValue(key, out var byRow)) _byRow[key] = byRow = [];
                    byRow.Add((txn, row));
                    if (!_byTable.TryGetValue(row.Table, out var byTable)) _byTable[row.Table] = byTable = [];
                    byTable.Add((txn, row));
                }
            }
        }

        public static Pending Load(DbSession session) => new(
            session.Query(
                    "SELECT txn, payload FROM v2_sync_changes WHERE matched_seq IS NULL ORDER BY ord")
                .Select(r => (r.TextOrEmpty("txn"), ChangeSet.Parse(r.TextOrEmpty("payload")))));

        public int Count => _open.Count;

        /// <summary>A batch's entry came back: its changes are no longer ours to match away.</summary>
        public bool Answer(string txn) => _open.Remove(txn);

        /// <summary>The open changes of this PC to one row, in batch and change order.</summary>
        public IReadOnlyList<RowChange> For(string table, string ident) =>
            _byRow.TryGetValue((table.ToLowerInvariant(), ident), out var found)
                ? found.Where(c => _open.Contains(c.Origin)).Select(c => c.Change).ToList()
                : [];

        /// <summary>Whether an open change of this PC that is not a delete still references the row by its id: the
        /// condition under which a row the cloud deleted is set aside rather than laying it down.</summary>
        public bool NeedsRow(TableShape shape, long? id, IReadOnlyList<object?>? key,
            IReadOnlyDictionary<string, List<(string Table, string Column)>> parents)
        {
            // Only rows with a numeric id can be referenced this way. Rows with a composite key,
            // and tables that no single-column foreign key points at, are never held for this
            // reason.
            if (id is not { } parentId || !parents.TryGetValue(shape.Name, out var deps)) return false;
            foreach (var (table, column) in deps)
                if (_byTable.TryGetValue(table, out var changes)
                    && changes.Any(c => _open.Contains(c.Origin)
                                        && c.Change.Op != RowOp.Delete
                                        && c.Change.Values.GetValueOrDefault(column) is long v && v == parentId))
                    return true;
            return false;
        }
    }
}
