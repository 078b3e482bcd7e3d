using System.Globalization;
using System.Text.Json;
using QuavaRix.Data.Postgres;
using QuavaRix.Data.Replication;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Mirror;

/// <summary>
/// Observes a write on PostgreSQL: the triggers from PgCapture ride along with the operation's own
/// transaction, so the queue is exactly as durable as the rows it describes. Single-shot — one tracked
/// operation, one begin, one drain (the temporary queue dies with the transaction).
/// </summary>
internal sealed class PgRowCapture : RowCapture
{
    /// <summary>
    /// Drained at most once; Start drains it on a failed setup, otherwise Finish or FinishTwoWay
    /// does.
    /// </summary>
    private readonly PgBackend _backend;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _keyTypes;

    private PgRowCapture(PgBackend backend,
                         IReadOnlyDictionary<string, MirrorTable> tables,
                         MirrorSchema schema)
        : base(tables, schema)
    {
        _backend = backend;
        // Column types per table, used only to decide how a JSON key value becomes a CLR value in
        // KeyValues.
        _keyTypes = schema.KeyTypes;
    }

    internal static PgRowCapture Start(DbSession session, PgBackend backend, MirrorSchema schema,
                                       IChangeSink? sink = null)
    {
        // Set before the catalog read so the schema is read for the path this write will take.
        schema.TwoWay = sink is not null;
        // Install triggers first; the catalog read happens inside that same transaction.
        var version = PgCapture.Begin(backend, beforeImages: sink is not null);
        try
        {
            var tables = schema.Current(session, version, reload: false);
            return new PgRowCapture(backend, tables, schema) { Sink = sink };
        }
        catch
        {
            // The transaction is still paying for the write this capture was for — letting it abort now would
            // take a legitimate save with it over a mirror-side problem. Aborted transactions self-clean.
            if (!backend.Aborted) PgCapture.Drain(backend);
            // The original exception is rethrown after draining, so the caller sees the real cause
            // and not a drain error.
            throw;
        }
    }

    /// <summary>
    /// The write's transaction had to abort: what the triggers recorded is gone with it.
    /// </summary>
    protected override void Recover(DbSession session) => PgCapture.Recover(_backend);

    protected override void FinishTwoWay(DbSession session, MirrorSchema schema, string startVersion)
    {
        // Drain both empties the queue and reports the schema version as it stood when the queue
        // was sealed.
        var (changes, sealedVersion) = PgCapture.Drain(_backend);
        // A DDL between the snapshot and the triggers would have captured rows of the old shape — reject the
        // write rather than ship wrong columns to peers.
        if (sealedVersion != startVersion)
        {
            // Only a changed signature rejects the write; a version bump that leaves the shape the
            // same lets it through.
            schema.Current(session, sealedVersion, reload: false);
            if (schema.Signature != StartSignature) throw new InvalidOperationException(
                "This write changed the shape of a synced table, which two-way sync cannot carry; nothing was saved.");
        }
        // Falls back to reading the sync spec from the backend when the schema has none cached.
        var spec = schema.Sync ?? SyncSchema.Of(_backend);
        var rows = ChangeSetBuilder.Build(_backend, spec, changes);
        SetCaptured(rows.Count);
        var txn = ChangeSetBuilder.NewTxn(session);
        // Sink is never null here: Start sets it whenever TwoWay is set, and Finish routes here
        // only when it is non-null.
        var set = new ChangeSet { Txn = txn, Writer = Sink!.WriterOf(session), Rows = rows };
        Sink!.Accept(session, set);
    }

    protected override (IReadOnlyList<Touched> Touched, string? Version) Collect(DbSession session)
    {
        var (changes, version) = PgCapture.Drain(_backend);
        return (Order(changes), version);
    }

    /// <summary>Collapse a row to its first event (first-touch order kept), group the rows by the
    /// statement stamp the trigger recorded, order those groups by their first sequence number and
    /// replay each group in sequence order, sorted within runs of the same table.</summary>
    internal List<Touched> Order(IReadOnlyList<PgCapture.Change> changes)
    {
        var seen = new Dictionary<(string Table, string Key), (PgCapture.Change Event, Touched Value)>();
        foreach (var change in changes)
        {
            // Rowid-keyed rows use the id as their identity; key-only rows use the key JSON, so
            // two rows of one table can't collide unless both carry neither.
            var key = (change.Table, change.RowId?.ToString(CultureInfo.InvariantCulture) ?? change.Key ?? string.Empty);
            // First event wins, so a row inserted then updated in one write still counts as
            // InsertedHere.
            if (!seen.ContainsKey(key))
                seen[key] = (change, new Touched(change.Table, change.RowId ?? 0, change.RowId is null ? KeyValues(change.Table, change.Key) : null, change.Op == 'I'));
        }
        // Grouping by statement keeps each statement's rows together; for example, groups whose
        // first Seq is 3 and 1 are replayed as the Seq 1 group first.
        return seen.Values
            .GroupBy(t => t.Event.Statement)
            .OrderBy(g => g.Min(t => t.Event.Seq))
            .SelectMany(g => Runs(g.OrderBy(t => t.Event.Seq).ToList()))
            .Select(t => t.Value)
            .ToList();
    }

    /// <summary>Consecutive rows of the same table form a run; each run goes out ordered by row id, then by key.</summary>
    private static IEnumerable<(PgCapture.Change Event, Touched Value)> Runs(List<(PgCapture.Change Event, Touched Value)> rows)
    {
        // Only adjacent rows of one table are sorted together; interleaved tables such as A,B,A
        // keep three runs, so cross-table order within a statement survives.
        for (int start = 0, end; start < rows.Count; start = end)
        {
            end = start;
            while (end < rows.Count && rows[end].Event.Table == rows[start].Event.Table) end++;
            foreach (var row in rows.Skip(start).Take(end - start)
                         .OrderBy(t => t.Event.RowId.GetValueOrDefault())
                         .ThenBy(t => t.Event.Key ?? string.Empty, StringComparer.Ordinal))
                yield return row;
        }
    }

    private IReadOnlyList<object?> KeyValues(string table, string? json)
    {
        // A missing key yields an empty key, not an error; the caller decides whether that is
        // usable.
        if (json is null) return Array.Empty<object?>();
        _keyTypes.TryGetValue(table, out var types);
        using var doc = JsonDocument.Parse(json);
        var values = new List<object?>();
        var i = 0;
        foreach (var value in doc.RootElement.EnumerateArray())
        {
            // More key values than known types leave the extra values untyped, so numbers fall
            // back to integer-or-double.
            var type = types is not null && i < types.Count ? types[i] : null;
            values.Add(value.ValueKind switch
            {
                JsonValueKind.Null => null,
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => type is "double precision" or "real" ? value.GetDouble()
                    : value.TryGetInt64(out var i64) ? i64 : value.GetDouble(),
                JsonValueKind.True => 1L,
                JsonValueKind.False => 0L,
                _ => value.GetRawText(), // bytea/json keys — rendered as the representation the server sent
            });
            i++;
        }
        return values;
    }

    protected override List<byte[]> Images(DbSession session, MirrorSchema schema, IReadOnlyList<Touched> touched)
    {
        var tables = Tables;
        var rows = new List<byte[]>(touched.Count);
        // Read once for the whole write; deletes of identity rows map to uuids through these
        // ranges.
        var ranges = IdentityRanges.Read(session);
        // Rowid-keyed rows: one batched probe per table instead of a query per changed row.
        var currentByRowId = new Dictionary<string, Dictionary<long, ValuesMirrorRow>>(StringComparer.OrdinalIgnoreCase);
        // Only rowid-keyed touches are prefetched; key-only rows are read one by one below.
        foreach (var byTable in touched.Where(t => t.Key is null).GroupBy(t => t.Table, StringComparer.OrdinalIgnoreCase))
        {
            if (!tables.TryGetValue(byTable.Key, out var table))
            {
                // A missing table triggers one schema reread allowing renames; a second miss means
                // the change cannot be imaged.
                tables = schema.Current(session, reload: true); // renamed mid-write
                if (!tables.TryGetValue(byTable.Key, out table)) throw new InvalidOperationException($"Table '{byTable.Key}' changed rows but is not in the schema.");
            }
            currentByRowId[byTable.Key] = PgCapture.RowsById(_backend, table, byTable.Select(t => t.RowId).Distinct().ToList());
        }
        foreach (var touch in touched)
        {
            if (!tables.TryGetValue(touch.Table, out var table))
            {
                tables = schema.Current(session, reload: true);
                if (!tables.TryGetValue(touch.Table, out table)) throw new InvalidOperationException($"Table '{touch.Table}' changed rows but is not in the schema.");
            }
            if (table.HasIdentity)
            {
                // Every rowid touch's table was prefetched above, so this lookup on the table name
                // cannot miss.
                currentByRowId[touch.Table].TryGetValue(touch.RowId, out var row);
                Identity(rows, session, table, ranges, touch, row);
            }
            else
            {
                var key = touch.Key ?? throw new InvalidOperationException($"A changed row of '{table.Name}' came without its key.");
                var current = PgCapture.RowByKey(_backend, table, key);
                if (current is not null)
                {
                    var keyText = MirrorRows.KeyOf(table, current, 0);
                    rows.Add(MirrorRows.Serialize(w => MirrorRows.WriteUpsert(w, table, null, null, keyText, current, 0)));
                }
                else if (!touch.InsertedHere)
                {
                    // Single-column keys go out as the bare value, compound keys as a JSON array
                    // of their texts.
                    var keyText = table.KeyColumns.Count == 1
                        ? MirrorRows.KeyText(key[0])
                        : JsonSerializer.Serialize(key.Select(MirrorRows.KeyText).ToArray());
                    rows.Add(MirrorRows.Serialize(w => MirrorRows.WriteDelete(w, table, null, null, keyText)));
                }
            }
        }
        return rows;
    }
}
