using System.Text;
using System.Text.Json.Nodes;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Postgres;
using Dapper;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The cloud writes a shop's data: this applies a change a PC made. A change runs inside the
/// tenant's session, is judged row by row, and is recorded in the shop's sync feed; the writer's
/// retry of the same change is answered from that feed.
///
/// Apply-losing protection, against the rows this database has <b>not</b> seen: an update carries
/// what the writer believed the row was (the cursor's old part), and only a column whose cloud
/// value is still that is overwritten. Stock, balances and points are <i>accumulated</i> (the
/// writer's own delta is applied); a state column that moved refuses the change; an insert adopts
/// matching columns and refuses otherwise; a delete is refused when the row moved again. Refusals
/// of single columns narrow the change rather than failing it: the kept part is recorded and the
/// writer learns it on the next pull.
/// </summary>
public static partial class MasterApplier
{
    /// <summary>The operation name in <c>client_batches</c> and in the feed's headers.</summary>
    public const string Operation = "sync.apply";

    /// <summary>Applies one pushed change to a shop's master copy.</summary>
    /// <remarks>Idempotent per <paramref name="change"/>'s <c>(writer, txn)</c> and answered
    /// <i>before</i> anything else, so a retry after a lost response changes nothing.</remarks>
    public static ApplyResult Apply(AgroDatabase master, ChangeSet change, string device,
        IMasterRules? rules = null)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(change);
        if (master.MasterSink is null)
            throw new InvalidOperationException("This database is not a shop's master copy (no feed sink).");
        rules ??= NoMasterRules.Instance;

        // The writer number is clamped into 0..8191 before it scopes the tenant session, so an
        // out-of-range writer from the wire cannot open a session outside that range; the clamped
        // value only scopes the session, and the change itself still carries the raw number.
        var tenant = new TenantWrite(Math.Clamp(change.Writer, 0L, 8191L), Operation);
        using var scope = tenant.Begin();
        // The whole apply runs in one write, so a refusal thrown anywhere inside ApplyIn leaves
        // nothing of the change behind; a repeat comes back as Replay and is answered from the
        // feed entry it first drew.
        var outcome = master.Write(session => ApplyIn(session, change, device, rules));
        return outcome.Replay is { } replayed
            ? ApplyResult.From(replayed, replayed: true)
            : new ApplyResult(change.Txn, outcome.Note.Seq, outcome.Note.Status,
                outcome.Note.Refusals, outcome.Note.Issues, Replayed: false);
    }

    /// <summary>What one apply produced: the feed note, and — only when it was a repeat — the
    /// feed entry it originally drew.</summary>
    internal readonly record struct Outcome(MasterNote Note, FeedEntry? Replay);

    /// <summary>Why the writer is not the PC this sync runs on (null when it is).</summary>
    internal static string? WriterNotOf(WriterInfo writer, string device) => writer switch
    {
        // A PC writer carries the machine that changed it: the one this sync is running on.
        WriterInfo w when w.Kind == "pc" && w.DeviceId is { } d
            => string.Equals(d, device, StringComparison.OrdinalIgnoreCase)
                ? null : "belongs to another PC.",
        WriterInfo w when w.Kind == "pc" => "has no PC behind it.",
        _ => "is the web's, not a PC's."
    };

    // -- one change, judged and applied --------------------------------------

    /// <summary>Refuses outright (a whole-change refusal: nothing of the change is kept).</summary>
    private static void Refuse(MasterNote note, string code, string message,
        string? table = null, string? ident = null)
    {
        note.Status = "refused";
        // A whole-change refusal replaces any per-column refusals already gathered, because
        // nothing they describe was kept; refusals without a column stay, and the new one is added
        // last, which RaiseIssues relies on when it reads Refusals[^1].
        note.Refusals.RemoveAll(r => r.Column is not null);
        // Refused fields and give-way duplicates describe values that were never written once the
        // change is refused, so they must not become manager messages.
        note.Wanted.Clear();
        note.Duplicates.Clear();
        note.Refusals.Add(new FeedRefusal(code, message, table, ident, null));
    }

    /// <summary>Applies one received row: judges it against the cloud's current state and
    /// writes what it may. On refusal the row changed nothing.</summary>
    private static void ApplyRow(PgBackend pg, SyncSchema schema, WriterRegistry registry,
        WriterInfo? me, RowChange row, MasterNote note, List<RowChange> applied,
        List<RowChange> inexact, IReadOnlySet<long> refusedReceipts)
    {
        TableShape table = schema.Find(row.Table)
            ?? throw new SyncRefusal("sync.unknown_table", $"'{row.Table}' is not a synced table.",
                table: row.Table, ident: row.Ident);
        if (SyncTables.CloudOnly.Contains(table.Name))
            throw new SyncRefusal("sync.cloud_only",
                $"Only the cloud changes {table.Name}.", table: table.Name, ident: row.Ident);

        // A per-device setting is that PC's own and never travels; the pull side skips it too.
        if (table.Name.Equals("settings", StringComparison.OrdinalIgnoreCase) &&
            SyncTables.IsDeviceSetting(row.Values.GetValueOrDefault("key") as string))
            return;

        // A branch-owned row stays with its branch: only a cross-branch payment may change
        // another branch's row, and a row of no known branch is refused.
        if (SyncTables.BranchOwned.Contains(table.Name) && row.Id is { } foreign)
        {
            // The branch is looked up from the row's id, so ownership follows the id rather than
            // any branch column the writer sends.
            long? owner = registry.BranchOfRow(foreign);
            // A row with no known owner is refused even when the writer's own branch would match,
            // since there is nothing to compare against; a foreign branch passes only for a
            // cross-branch payment.
            if (owner is not { } ownerBranch ||
                (ownerBranch != me!.Branch && !SyncTables.IsCrossBranchPayment(table.Name, row)))
                throw new SyncRefusal("sync.not_owner",
                    $"{table.Name} #{foreign.ToString(System.Globalization.CultureInfo.InvariantCulture)} belongs to " +
                    (owner is { } b ? $"branch {b.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : "no known writer") +
                    $"; {me!.Display} (branch {me.Branch.ToString(System.Globalization.CultureInfo.InvariantCulture)}) may not change it.",
                    table: table.Name, ident: row.Ident);
        }

        // A new row must carry an id of the writer's own block: an id outside the writer's range
        // is a defect in the PC (fresh ids come from the block).
        if (row.Op == RowOp.Insert && table.HasRowid && table.BlockAware && row.Id is { } fresh &&
            !NaturalKey(table.Name) && WriterBlocks.BlockOf(fresh) != me!.Writer)
            throw new SyncRefusal("sync.wrong_block",
                $"{table.Name} #{fresh.ToString(System.Globalization.CultureInfo.InvariantCulture)} is outside writer " +
                $"{me.Writer.ToString(System.Globalization.CultureInfo.InvariantCulture)}'s ids.",
                table: table.Name, ident: row.Ident);

        // The row is read with forUpdate, so a concurrent apply for the same row waits until this
        // transaction ends and the judging below compares against a value that cannot move
        // underneath it.
        Dictionary<string, object?>? current = RowStore.Read(pg, table, row.Id, row.Key, forUpdate: true);

        if (row.Op is not RowOp.Delete)
        {
            // A repeated role grant under a fresh id is dropped silently: it is neither written
            // nor added to applied, so it raises no invariant checks.
            if (SameFact(pg, table, row, current)) return;
            // The give-way runs before the operation is dispatched, so Insert and Update write the
            // renamed or emptied value; a delete never brings a new unique value and skips it.
            row = Unique(pg, table, row, current, note);
        }

        switch (row.Op)
        {
            case RowOp.Insert:
                Insert(pg, table, row, current, note);
                break;
            case RowOp.Update:
                // A batch whose receipt this shop refused earlier is not here: it is taken in
                // again before the update is judged.
                if (current is null && row.Id is { } again && refusedReceipts.Contains(again))
                    current = ReceivedRefused(pg, table, row, note);

                Update(pg, table, row, current, note, inexact);
                break;
            default:
                Delete(pg, table, row, current);
                break;
        }
        // Only rows that returned normally are recorded; a refusal throws past this line, and a
        // skipped device setting or repeated grant returns before it.
        applied.Add(row);
    }

    /// <summary>Judges every transfer row the change carries against the card as this copy
    /// holds it; the first refused row refuses the change.</summary>
    private static void JudgeTransfers(PgBackend pg, SyncSchema schema, WriterInfo? me,
        ChangeSet change)
    {
        var rows = change.Rows.Where(r => SyncTables.IsTransferTable(r.Table)).ToList();
        // Changes with no transfer rows skip the schema lookup, so a copy without a transfers
        // table still applies them.
        if (rows.Count is 0) return;

        TableShape transfers = schema.Find("v2_transfers")
            ?? throw new SyncRefusal("sync.unknown_table",
                "This shop's copy has no stock transfers table.",
                "v2_transfers", null);
        // Ids that cannot be read as integers drop out here; such rows are still judged below with
        // no branches and no state.
        var ids = rows.Select(TransferIdOf).OfType<long>().Distinct().ToList();
        // The stored card wins over a card in the same change: a card already held is judged by
        // its stored branches and status, never by the pushed values.
        Dictionary<long, Dictionary<string, object?>> stock = RowStore.ReadIds(pg, transfers, ids);
        var bodies = rows.Where(r => IsTransferCard(r.Table) && r.Id is not null)
            .GroupBy(r => r.Id!.Value)
            .ToDictionary(g => g.Key, g => g.First().Values);

        foreach (RowChange row in rows)
        {
            long? transferId = TransferIdOf(row);

            // The card as the hub's own copy holds it: the branches the law rules on, and the
            // state its table-and-step reading asks about.
            long? fromBranch = null, toBranch = null;
            string? state = null;
            if (transferId is { } tid)
            {
                if (stock.TryGetValue(tid, out var held))
                {
                    fromBranch = AsLong(held.GetValueOrDefault("from_branch"));
                    toBranch = AsLong(held.GetValueOrDefault("to_branch"));
                    state = held.GetValueOrDefault("status") as string;
                }
                else if (bodies.TryGetValue(tid, out var body))
                {
                    // A card that arrives in this same change stands as a draft.
                    fromBranch = AsLong(body.GetValueOrDefault("from_branch"));
                    toBranch = AsLong(body.GetValueOrDefault("to_branch"));
                    // A card seen only in this change has no stored status yet, so it is judged as
                    // a draft with the branches it arrives with.
                    state = "draft";
                }
            }

            var prior = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var post = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            (TransferChangeKind Kind, IReadOnlyDictionary<string, object?> Before,
                IReadOnlyDictionary<string, object?> After) step = row.Op switch
            {
                RowOp.Insert => (TransferChangeKind.Insert, prior, row.Values),
                RowOp.Delete => (TransferChangeKind.Delete, row.Values, post),
                _ => (TransferChangeKind.Update, row.Old ?? prior,
                    (row.Old ?? prior).Keys.ToDictionary(c => c,
                        c => (object?)row.Values.GetValueOrDefault(c), StringComparer.OrdinalIgnoreCase))
            };
            var appraisal = new TransferChange(row.Table, step.Kind, me!.Branch, step.Before, step.After);
            var verdict = TransferOwnership.Judge(appraisal, fromBranch, toBranch, state);
            if (verdict.Accepted) continue;

            // The readable transfer number is only known from a stored card; otherwise the message
            // falls back to "#id", and then to the row's ident when no id is known.
            string? number = transferId is { } tid2 && stock.TryGetValue(tid2, out var n)
                ? n.GetValueOrDefault("transfer_no") as string : null;
            throw new SyncRefusal(verdict.Code ?? "sync.state_moved",
                $"Transfer {number ?? $"#{transferId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? row.Ident}"}: {verdict.Reason}",
                "v2_transfers", transferId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? row.Ident);
        }
    }

    /// <summary>The transfer a row belongs to: its own id on a card, the referenced one on a
    /// line.</summary>
    internal static long? TransferIdOf(RowChange row) =>
        IsTransferCard(row.Table)
            ? row.Id : AsLong(row.Values.GetValueOrDefault("transfer_id"));

    /// <summary>True for the table of the transfer cards themselves.</summary>
    internal static bool IsTransferCard(string table) =>
        table.Equals("v2_transfers", StringComparison.OrdinalIgnoreCase);

    /// <summary>The writer's own <c>product_batches</c> rows of this change that draw quantity
    /// down and whose insert a step this shop refused earlier names.</summary>
    private static HashSet<long> RefusedReceiptBatches(DbSession session, WriterInfo? me, ChangeSet change)
    {
        var found = new HashSet<long>();
        foreach (var r in change.Rows)
        {
            // Only the writer's own batches can be re-created, so an update to another writer's
            // batch is never treated as a refused receipt.
            if (!r.Table.Equals("product_batches", StringComparison.OrdinalIgnoreCase) ||
                r.Op != RowOp.Update || r.Id is not { } id ||
                WriterBlocks.BlockOf(id) != me!.Writer) continue;

            string? quantity = r.Delta?.GetValueOrDefault("quantity");
            // Only a negative quantity delta counts as drawing the batch down: "-3" qualifies,
            // while "0", "2" or an unparseable delta skips the row.
            if (quantity is null ||
                !decimal.TryParse(quantity, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) ||
                parsed >= 0m) continue;

            // A refused step's record names the batch's insert among its rows.
            string probe = new System.Text.Json.Nodes.JsonObject
            {
                ["rows"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
                    { ["t"] = "product_batches", ["id"] = id, ["op"] = "i" })
            }.ToJsonString();
            if (session.Scalar(
                    "SELECT 1 FROM v2_sync_issues WHERE kind = @kind AND writer = @writer AND " +
                    "subject_table = @transfers AND CAST(details AS jsonb) @> CAST(@probe AS jsonb) LIMIT 1",
                    new { kind = "refused_step", writer = me.Writer, transfers = "v2_transfers", probe }) is not null)
                found.Add(id);
        }

        return found;
    }

    /// <summary>Re-creates a batch whose receipt this shop refused earlier from the update's
    /// values, its accumulating columns starting at zero, and returns the row as now held.</summary>
    private static Dictionary<string, object?> ReceivedRefused(PgBackend pg, TableShape shape, RowChange row,
        MasterNote note)
    {
        var want = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (column, value) in row.Values)
            if (shape.HasColumn(column)) want[column] = value;
        foreach (var (column, was) in row.Old ?? new Dictionary<string, object?>())
            if (shape.HasColumn(column) && SyncTables.ClassOf(shape.Name, column) == ColumnClass.Accumulator)
                want[column] = was is long ? 0L : 0d;
        RowStore.Insert(pg, shape, want);
        note.ReceivedRefused.Add(row.Id!.Value);
        // The row is read back under lock so Update judges against exactly what was inserted,
        // including any database defaults.
        return RowStore.Read(pg, shape, row.Id, row.Key, forUpdate: true)!;
    }

    /// <summary>A reference value as the integer it stands for, when it stands for one (values
    /// cross the JSON wire as strings when they would lose precision as numbers).</summary>
    private static long? AsLong(object? value) => value switch
    {
        long n => n,
        int n => n,
        double d when d == Math.Floor(d) => (long)d,
        string text when long.TryParse(text, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) => n,
        _ => null
    };

    /// <summary>True when an inserted permission grant is already held under another id: the
    /// same role and action is one grant arriving again, and nothing is written.</summary>
    private static bool SameFact(PgBackend pg, TableShape shape, RowChange row,
        Dictionary<string, object?>? current) =>
        row.Op == RowOp.Insert && current is null &&
        shape.Name.Equals("role_permissions", StringComparison.OrdinalIgnoreCase) &&
        row.Values.GetValueOrDefault("role_id") is not null &&
        row.Values.GetValueOrDefault("action") is not null &&
        RowStore.Holding(pg, shape, ["role_id", "action"], row.Values).Count > 0;

    /// <summary>The unique columns that give way on a collision: a name takes a free numbered
    /// variant, a barcode is left empty.</summary>
    private static readonly IReadOnlyDictionary<string, string> UniqueValues =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["products"] = "barcode", ["categories"] = "name", ["users"] = "username", ["roles"] = "name",
        };

    /// <summary>Gives way on a unique value another row already holds: a name gets an unused
    /// " (2)"…, a barcode is emptied. Every give-way is recorded as a refusal and a duplicate
    /// the manager reads.</summary>
    private static RowChange Unique(PgBackend pg, TableShape shape, RowChange row,
        Dictionary<string, object?>? current, MasterNote note)
    {
        if (!UniqueValues.TryGetValue(shape.Name, out var property)) return row;

        // Only a value the writer is bringing new can collide: an answered change a retry
        // re-sends as it went asks what the cloud already holds.
        bool bringing = row.Op == RowOp.Insert && current is null ||
                        (row.Op == RowOp.Update &&
                         row.Old is not null && row.Old.ContainsKey(property) &&
                         current is not null &&
                         SyncValues.Same(current.GetValueOrDefault(property), row.Old[property]));
        if (!bringing || row.Values.GetValueOrDefault(property) is not string value ||
            value.Length is 0)                // an emptied business key has nothing to take
            return row;

        // The first holder's id is recorded as the other row in the duplicate message.
        var holders = RowStore.Holding(pg, shape, [property], row.Values);
        if (holders.Count is 0) return row;

        // A name takes the first free numbered variant; a barcode is left empty.
        string? alt = null;
        if (!property.Equals("barcode", StringComparison.OrdinalIgnoreCase))
            for (int n = 2; alt is null; n++)
            {
                string candidate = $"{value} ({n.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
                if (RowStore.Holding(pg, shape, [property],
                    new Dictionary<string, object?>(row.Values, StringComparer.OrdinalIgnoreCase)
                    { [property] = candidate }).Count is 0)
                    alt = candidate;
            }

        // A give-way keeps the change but narrows it, so an accepted change becomes partial; a
        // status already partial or refused is left alone.
        if (note.Status == "accepted") note.Status = "partial";
        note.Refusals.Add(new FeedRefusal("sync.duplicate",
            $"{shape.Name} #{row.Ident}: {property} {value} was already another row's; " +
            (alt is null ? "it was left empty." : $"it is {alt}."),
            shape.Name, row.Ident, property));
        note.Duplicates.Add((shape.Name, row.Ident, property, value, alt, holders[0].Item1));

        // A new RowChange is returned, so the caller's row is not altered and the writer's
        // original value stays in the duplicate record.
        var values = new Dictionary<string, object?>(row.Values, StringComparer.OrdinalIgnoreCase)
            { [property] = alt };
        return new RowChange { Table = row.Table, Id = row.Id, Key = row.Key, Op = row.Op, Values = values,
            Old = row.Old, Delta = row.Delta };
    }

    /// <summary>The synced tables whose id is a <i>natural</i> key: the same id names the same
    /// row under any writer block, so a block-foreign id is a slot to judge, not a
    /// defect.</summary>
    private static bool NaturalKey(string table) =>
        table.Equals("credit_score_resets", StringComparison.OrdinalIgnoreCase);

    /// <summary>The cloud already holds this row (possibly with other columns edited by another
    /// writer): adopt matching columns, refuse per column otherwise. An insert must apply
    /// wholly, so a single `state` mismatch refuses the row; latest-wins columns adopt whichever
    /// edit is newer.</summary>
    private static void Insert(PgBackend pg, TableShape shape, RowChange row,
        Dictionary<string, object?>? current, MasterNote note)
    {
        if (current is null) { RowStore.Insert(pg, shape, row.Values); return; }

        var changes = row.Values
            .Where(v => shape.HasColumn(v.Key) && !SyncValues.Same(current.GetValueOrDefault(v.Key), v.Value))
            .ToList();
        // A pushed insert identical to the held row is the same insert arriving again and writes
        // nothing.
        if (changes.Count is 0) return;

        // A natural key names one row whoever creates it: its columns are judged per column,
        // as for any other diverged row.
        if (shape.IdColumn is not null && !NaturalKey(shape.Name))
            throw new SyncRefusal("sync.id_taken",
                $"{shape.Name} #{row.Ident} already exists with other values (ids are kept apart by writer blocks: a defect).",
                table: shape.Name, ident: row.Ident);

        var kept = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (column, wanted) in changes)
        {
            switch (SyncTables.ClassOf(shape.Name, column))
            {
                case ColumnClass.State:
                    // One state column differing refuses the whole row, and through the thrown
                    // refusal the whole change, because an insert must apply completely.
                    throw new SyncRefusal("sync.state_moved",
                        $"{shape.Name} {row.Ident} was already created elsewhere in another state.",
                        table: shape.Name, ident: row.Ident);
                case ColumnClass.LatestWins:
                    kept[column] = SyncValues.Latest(current.GetValueOrDefault(column), wanted);
                    break;
                default:
                    FieldRefused(note, shape, row, column, wanted, current.GetValueOrDefault(column));
                    break;
            }
        }

        // Only latest-wins columns are written; refused columns keep the cloud's value.
        RowStore.Update(pg, shape, row.Id, row.Key, kept);
    }

    /// <summary>Judges and writes an update, column by column against what the writer believed
    /// the row was. A row whose accumulated value had moved meanwhile is added to
    /// <paramref name="inexact"/>.</summary>
    private static void Update(PgBackend pg, TableShape shape, RowChange row,
        Dictionary<string, object?>? current, MasterNote note, List<RowChange> inexact)
    {
        if (current is null)
            throw new SyncRefusal("sync.row_gone",
                $"{shape.Name} #{row.Ident} is no longer in the shop: another writer removed it.",
                table: shape.Name, ident: row.Ident);

        var kept = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        bool valueReplaced = false;
        foreach (var (column, was) in row.Old ?? new Dictionary<string, object?>())
        {
            // Password columns are never written from a pushed update, whatever the writer sent.
            if (!shape.HasColumn(column) || SyncTables.IsPasswordColumn(shape.Name, column)) continue;

            object? wanted = row.Values.GetValueOrDefault(column);
            object? kept_now = current.GetValueOrDefault(column);

            switch (SyncTables.ClassOf(shape.Name, column))
            {
                case ColumnClass.Accumulator:
                    // The writer's delta, applied to what the cloud holds.
                    object? combined = SyncValues.Accumulate(kept_now, was, wanted,
                        row.Delta?.GetValueOrDefault(column));
                    // An accumulated column never refuses: if the cloud moved since the writer
                    // read it, the delta is still applied, and the row is flagged as inexact.
                    if (!SyncValues.Same(kept_now, was)) valueReplaced = true;
                    kept[column] = combined;
                    break;

                case ColumnClass.State:
                    // A state column moves only from the exact value the writer saw; the continue
                    // skips nothing else, since the switch ends the loop body.
                    if (SyncValues.Same(kept_now, was)) { kept[column] = wanted; continue; }
                    throw new SyncRefusal("sync.state_moved",
                        $"{shape.Name} #{row.Ident}: {column} is " +
                        $"{SyncValues.Show(kept_now)} at the cloud, not {SyncValues.Show(was)}: " +
                        "another writer moved it first.",
                        table: shape.Name, ident: row.Ident);

                case ColumnClass.LatestWins:
                    kept[column] = SyncValues.Latest(kept_now, wanted);
                    break;

                default:
                    // A column the cloud moved away from the writer's old value is kept; when the
                    // cloud already holds the wanted value it is left unchanged without a refusal.
                    if (SyncValues.Same(kept_now, was)) kept[column] = wanted;
                    else if (!SyncValues.Same(kept_now, wanted))
                        FieldRefused(note, shape, row, column, wanted, kept_now);
                    break;
            }
        }

        // The update is written with only the kept columns; columns present in Values but not in
        // Old are not written.
        RowStore.Update(pg, shape, row.Id, row.Key, kept);
        if (valueReplaced) inexact.Add(row);
    }

    /// <summary>Judges and writes a delete: the row must still hold the values the writer
    /// removed.</summary>
    private static void Delete(PgBackend pg, TableShape shape, RowChange row,
        Dictionary<string, object?>? current)
    {
        // A delete of a missing row succeeds and changes nothing, so a retried or doubled removal
        // is met.
        if (current is null) return; // already gone: the removal is met again

        foreach (var (column, was) in row.Values)
        {
            if (!shape.HasColumn(column)) continue;
            // Running totals and latest-wins edits do not block removal: stock sold elsewhere does
            // not stop a PC deleting the row.
            if (SyncTables.ClassOf(shape.Name, column) is ColumnClass.Accumulator or ColumnClass.LatestWins)
                continue;                      // these may have moved without blocking a removal
            if (!SyncValues.Same(current.GetValueOrDefault(column), was))
                throw new SyncRefusal("sync.deleted_changed",
                    $"{shape.Name} #{row.Ident} was changed by another writer ({column}) before this PC removed it.",
                    table: shape.Name, ident: row.Ident);
        }

        RowStore.Delete(pg, shape, row.Id, row.Key);
    }

    /// <summary>A per-column refusal: the writer's value for the column is not applied, and the
    /// kept value is reported to it.</summary>
    private static void FieldRefused(MasterNote note, TableShape shape, RowChange row,
        string column, object? wanted, object? kept)
    {
        if (note.Status == "accepted") note.Status = "partial";
        note.Refusals.Add(new FeedRefusal("sync.field_changed",
            $"{shape.Name} #{row.Ident}: {column} was changed elsewhere first; " +
            $"it stays {SyncValues.Show(kept)} (this PC set {SyncValues.Show(wanted)}).",
            Table: shape.Name, Ident: row.Ident, Column: column));
        // The key is table, ident and column, so a second refusal of the same field in one change
        // overwrites the first and yields one message.
        note.Wanted[(shape.Name, row.Ident, column)] = (wanted, kept);
    }

    /// <summary>The whole-change sanity test: the version log must name exactly (table, key)
    /// pairs of the change. A trigger can write <b>other</b> rows, and a row written without being
    /// named would sit out of the batch, so the change is refused as a unit.</summary>
    private static void Spills(DbSession session, ChangeSet change, long mark)
    {
        // Table names are lowered on both sides of the comparison, so case differences between the
        // wire and the log never count as spills.
        HashSet<(string Table, string Ident)> named = change.Rows
            .Select(r => (r.Table.ToLowerInvariant(), r.Ident)).ToHashSet();
        var extra = new List<string>();
        foreach (var row in session.Query(
            "SELECT DISTINCT tbl, rid, rkey::text AS rkey FROM sqlite_row_changes WHERE seq > @mark",
            new { mark }))
        {
            string table = row.TextOrEmpty("tbl");
            // A row with a numeric id is named by that id; other rows by their key rebuilt with
            // RowKey.Of, which must match how the change's own idents are formed.
            string ident = row.NullableLong("rid") is { } id
                ? id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : NormalizeKey(row.Text("rkey"));
            if (!named.Contains((table.ToLowerInvariant(), ident)))
                extra.Add($"{table} #{ident}");
        }

        // Up to five extra rows are listed in the message; the count covers them all.
        if (extra.Count > 0)
            throw new SyncRefusal("sync.spills",
                $"This change would also have changed {extra.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} row(s) it " +
                $"does not name ({string.Join(", ", extra.Take(5))}): rows another writer made.");
    }

    /// <summary>Re-derives the ident from a raw key doc (for generic-table rows).</summary>
    private static string NormalizeKey(string? json)
    {
        // A null key doc gives the empty ident, which matches only a named row whose ident is also
        // empty.
        if (json is null) return string.Empty;
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var parts = doc.RootElement.EnumerateArray()
            .Select(e => SyncSchema.FromJsonb(e, null)).ToList();
        return RowKey.Of(null, parts);
    }

    // -- the shop's advisory notes on the change --------------------------------------

    /// <summary>Turns what the apply found into issue messages in the shop's inbox: a refusal
    /// with the rows it refused, each unique value given way, each field refused, and the stock
    /// and credit checks of <see cref="Invariants"/>.</summary>
    private static void RaiseIssues(DbSession session, PgBackend pg, WriterRegistry registry,
        WriterInfo? me, ChangeSet change, MasterNote note, IReadOnlyList<RowChange> applied)
    {
        string who = me?.Display ?? ("Writer " + change.Writer.ToString(System.Globalization.CultureInfo.InvariantCulture));
        long? branch = me?.Branch;

        if (note.Status is "refused")
        {
            // The refusing judgement, with the rows the writer sent, so the manager sees the
            // very rows.
            var refusal = note.Refusals[^1];
            JsonArray rows = new(change.Rows
                .Select(r => (JsonNode?)System.Text.Json.Nodes.JsonNode.Parse(
                    System.Text.Encoding.UTF8.GetString(ChangeSet.Serialize(r))))
                .ToArray());
            note.Issues.Add(
                SyncIssues.Raise(session, "refused_step", branch, change.Writer, change.Txn,
                    refusal.Table, refusal.Ident,
                    $"A change from {who} was refused: {refusal.Message}",
                    SyncIssues.Details(("code", refusal.Code), ("message", refusal.Message),
                        ("writer", who), ("txn", change.Txn), ("rows", rows))));
            // A refused change writes nothing, so duplicates, lost fields and stock or credit
            // checks are not raised for it.
            return;
        }

        foreach (var (table, ident, column, wanted, kept, other) in note.Duplicates)
        {
            string noun = table switch
            {
                "products" => "products",
                "categories" => "categories",
                "users" => "users",
                _ => "roles"
            };
            note.Issues.Add(SyncIssues.Raise(session, "duplicate_value", branch, change.Writer,
                change.Txn, table, ident,
                kept is null
                    ? $"Two {noun} have the {column} {wanted}; this one's was cleared"
                    : $"Two {noun} were named {wanted}; this one is now {kept}",
                SyncIssues.Details(("column", column), ("wanted", wanted), ("kept", kept),
                    ("other_id", other), ("writer", who), ("txn", change.Txn))));
        }

        foreach (var ((table, ident, column), (wanted, kept)) in note.Wanted)
            note.Issues.Add(SyncIssues.Raise(session, "change_lost", branch, change.Writer,
                change.Txn, table, ident,
                $"{Pretty(table)} #{ident}: {column} was changed in two places; the cloud kept {SyncValues.Show(kept)}",
                SyncIssues.Details(("column", column), ("kept", SyncIssues.Node(kept)),
                    ("wanted", SyncIssues.Node(wanted)), ("writer", who), ("txn", change.Txn))));

        Invariants(session, pg, registry, me, change, note, applied, who);
    }

    /// <summary>The loose ends of the rows just applied, re-read from this master's own rows:
    /// a product's stock at the branch below zero, or a batch the change drew below zero while
    /// the total still holds stock; and a customer's balance above the credit limit that the PC
    /// saw within it.</summary>
    private static void Invariants(DbSession session, PgBackend pg, WriterRegistry registry,
        WriterInfo? me, ChangeSet change, MasterNote note, IReadOnlyList<RowChange> applied, string who)
    {
        // Products whose batches this change drew down, with the rows that drew them.
        var dipped = new Dictionary<long, List<RowChange>>();
        foreach (var r in applied.Where(r =>
            r.Table.Equals("product_batches", StringComparison.OrdinalIgnoreCase) && r.Op == RowOp.Update &&
            (r.Delta?.ContainsKey("quantity") ?? false)))
            if (r.Values.GetValueOrDefault("product_id") is long product &&
                SyncValues.AsDecimal(r.Values.GetValueOrDefault("quantity")) is >= 0m &&
                decimal.TryParse(r.Delta!["quantity"], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var spent) && spent < 0m)
            {
                if (!dipped.TryGetValue(product, out var list))
                    dipped[product] = list = new List<RowChange>();
                list.Add(r);
            }

        foreach (var (product, rows) in dipped)
        {
            // Without a known writer the stock is judged at branch 1, and only batches whose id
            // blocks belong to that branch's writers are counted.
            long branchOf = me?.Branch ?? 1;
            IReadOnlyList<long> writers = registry.OfBranch(branchOf);
            var batches = session.Query(
                "SELECT id, quantity, batch_number FROM product_batches WHERE product_id = @product AND is_active = 1 ORDER BY id",
                new { product }).Where(b => writers.Contains(WriterBlocks.BlockOf(b.Long("id")))).Select(b =>
                    (Id: b.Long("id"), Quantity: SyncValues.AsDecimal(b.Raw("quantity")) ?? 0m,
                     Batch: b.Text("batch_number"))).ToList();
            // Inactive batches are left out of the total, so stock held in them does not offset a
            // negative.
            decimal total = batches.Sum(b => b.Quantity);

            string name = session.Scalar("SELECT name FROM products WHERE id = @product",
                new { product }) as string
                ?? $"Product {product}";

            // A batch of this change whose refused receipt was taken in again.
            long refusedBatch = rows.Select(r => r.Id).OfType<long>()
                .FirstOrDefault(note.ReceivedRefused.Contains);

            if (total < 0m)
            {
                var details = SyncIssues.Details(("product_id", product), ("product", name), ("stock", total),
                    ("writer", who), ("txn", change.Txn), ("bills", Documents(change)));
                if (refusedBatch != 0) details["refused_receipt_batch_id"] = refusedBatch;
                note.Issues.Add(SyncIssues.Raise(session, "stock_below_zero", branchOf, change.Writer,
                    change.Txn, "products",
                    product.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    refusedBatch == 0
                        ? $"{name}: stock at branch {branchOf.ToString(System.Globalization.CultureInfo.InvariantCulture)} is " +
                          $"{QuavaRix.Core.Dec.ToInvariant(total)} after bills from two PCs"
                        : $"{name}: stock at branch {branchOf.ToString(System.Globalization.CultureInfo.InvariantCulture)} is " +
                          $"{QuavaRix.Core.Dec.ToInvariant(total)}: {who} sold stock it received offline after the transfer was called back",
                    details));
            }
            else
                // The total holds stock: each batch this change drew below zero is named with
                // the batch holding the most stock to move from.
                foreach (var low in batches.Where(b => b.Quantity < 0m && rows.Any(r => r.Id == b.Id)))
                {
                    // The donor is the fullest positive batch; when none exists the default tuple
                    // has id 0, reported as null.
                    var donor = batches.Where(b => b.Quantity > 0m).OrderByDescending(b => b.Quantity)
                        .FirstOrDefault();
                    note.Issues.Add(SyncIssues.Raise(session, "batch_below_zero", branchOf,
                        change.Writer, change.Txn, "product_batches",
                        low.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        $"{name}: batch {low.Batch} is {QuavaRix.Core.Dec.ToInvariant(low.Quantity)} while another batch has stock",
                        SyncIssues.Details(("product_id", product), ("product", name),
                            ("batch_id", low.Id), ("batch", low.Batch), ("quantity", low.Quantity),
                            ("move_from_batch_id", donor.Id == 0 ? (long?)null : donor.Id),
                            ("move_from_batch", donor.Batch),
                            ("move_quantity", -low.Quantity),
                            ("writer", who), ("txn", change.Txn))));
                }
        }

        // Customers whose balance a row of this change moved: the balance now above a positive
        // credit limit the PC's own balance stayed within.
        foreach (var r in applied.Where(r =>
            r.Table.Equals("customers", StringComparison.OrdinalIgnoreCase) && r.Op == RowOp.Update))
        {
            var customer = session.QuerySingleOrDefault(
                "SELECT name, balance, credit_limit FROM customers WHERE id = @id",
                new { id = r.Id });
            if (customer is null) continue;

            decimal limit = SyncValues.AsDecimal(customer.Raw("credit_limit")) ?? 0m;
            decimal balance = SyncValues.AsDecimal(customer.Raw("balance")) ?? 0m;
            decimal wanted = SyncValues.AsDecimal(r.Values.GetValueOrDefault("balance")) ?? 0m;
            // Only a positive limit is checked, and only when the PC's own balance stayed within
            // it, so a sale the PC already let go over the limit raises nothing here.
            if (limit > 0m && balance > limit && wanted <= limit)
                note.Issues.Add(SyncIssues.Raise(session, "credit_limit_crossed", me?.Branch,
                    change.Writer, change.Txn, "customers",
                    r.Id!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    $"{customer.TextOrEmpty("name")}: balance {QuavaRix.Core.Dec.ToInvariant(balance)} is above the credit limit " +
                    $"{QuavaRix.Core.Dec.ToInvariant(limit)}",
                    SyncIssues.Details(("customer_id", r.Id), ("customer", customer.TextOrEmpty("name")),
                        ("balance", balance), ("limit", limit), ("pc_balance", wanted),
                        ("writer", who), ("txn", change.Txn), ("bills", Documents(change)))));
        }
    }

    /// <summary>The sale documents a change carries (what a balance's true half is traced to).</summary>
    private static JsonArray Documents(ChangeSet change) => new(change.Rows
        .Where(r => r.Op is RowOp.Insert && (
            r.Table.Equals("sales", StringComparison.OrdinalIgnoreCase) ||
            r.Table.Equals("wholesale_sales", StringComparison.OrdinalIgnoreCase)))
        .Select(r => (JsonNode?)new JsonObject
        {
            // Documents include only inserted sales and wholesale sales of this change, so bills
            // pushed in earlier changes are not listed.
            ["table"] = r.Table, ["id"] = r.Id,
            ["invoice"] = r.Values.GetValueOrDefault("invoice_number") as string
        })
        .ToArray());

    /// <summary>A table name with underscores replaced by spaces, for register lines.</summary>
    private static string Pretty(string table) => table.Replace('_', ' ');
}
