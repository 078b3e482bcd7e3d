using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>
/// Turns what a committed transaction changed into something another machine can apply
/// (design §5.2). A capture row is a key, an operation and the row's earlier image; the
/// image as it now is gets read here, back out of the same transaction — which is why this
/// has to run before <see cref="PgCapture.Forget"/> and commits nothing of its own.
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="RowChange"/> carries the whole image rather than the difference (§5.2.4): the
/// row as it now is, and for an update the earlier values of the columns that changed. An
/// update that changed nothing travels not at all.
/// </para>
/// <para>
/// An accumulating column also travels as the change it made: two terminals selling a
/// product edit the same stock row, and each one's change is a delta against what it read, so
/// when they meet one does not win on the number it copied and lose the sale the other made
/// (§5.2.1).
/// </para>
/// </remarks>
internal static class ChangeSetBuilder
{
    /// <param name="changes">The committed transaction's capture, in capture order.</param>
    public static List<RowChange> Build(PgBackend pg, SyncSchema schema, IReadOnlyList<PgCapture.Change> changes)
    {
        // Only the first capture of each row is kept: its earlier image is the state before the
        // transaction, and later captures of the same row would hold states in between.
        Dictionary<(string Table, string Row), PgCapture.Change> first = [];
        List<(string Table, string Row)> order = [];
        foreach (PgCapture.Change change in changes)
        {
            (string Table, string Row) key = (change.Table, change.RowId?.ToString(CultureInfo.InvariantCulture) ?? change.Key ?? string.Empty);
            if (first.TryAdd(key, change))
            {
                order.Add(key);
            }
        }

        // What each row is now, for every table with a stable row id, read in one query per
        // table rather than one per captured row (v2_sale_items alone runs to hundreds).
        Dictionary<string, Dictionary<long, Dictionary<string, object?>>> after = new(StringComparer.OrdinalIgnoreCase);
        foreach (IGrouping<string, PgCapture.Change> group in order.Select(o => first[o]).Where(c => c.RowId is not null).GroupBy(c => c.Table, StringComparer.OrdinalIgnoreCase))
        {
            TableShape? group_table = schema.Find(group.Key);
            if (group_table?.IdColumn is not null)
            {
                after[group.Key] = RowStore.ReadIds(pg, group_table, [.. group.Select(c => c.RowId!.Value).Distinct()]);
            }
        }

        List<RowChange> rows = new(order.Count);
        foreach ((string Table, string Row) key in order)
        {
            PgCapture.Change change = first[key];
            TableShape table = schema.Find(change.Table)
                ?? throw new InvalidOperationException($"The table '{change.Table}' changed rows but is not a synced table.");

            IReadOnlyList<object?>? keyValues = null;
            Dictionary<string, object?>? now;
            if (table.IdColumn is not null)
            {
                after.TryGetValue(change.Table, out Dictionary<long, Dictionary<string, object?>>? byId);
                // long.MinValue stands in for a missing id, so a row captured without one finds no
                // current image.
                now = byId?.GetValueOrDefault(change.RowId ?? long.MinValue);
            }
            else
            {
                keyValues = KeyValues(table, change.Key);
                // A keyed row is read one at a time; only id tables get the batched read.
                now = RowStore.Read(pg, table, null, keyValues, forUpdate: false);
            }

            Dictionary<string, object?>? before = Before(table, change, keyValues);

            // Settings are local, per-workstation state — above all the device token
            // (settings 'device-id'/'device-key', which identify one physical machine).
            // Pushed, one machine's would be handed to every other.
            if (table.Name.Equals("settings", StringComparison.OrdinalIgnoreCase) &&
                SyncTables.IsDeviceSetting((now ?? before)?.GetValueOrDefault("key") as string))
            {
                continue;
            }

            // A row created and deleted within the same transaction leaves nothing to send.
            if (before is null && now is null)
            {
                continue;
            }

            if (before is null)
            {
                rows.Add(new RowChange { Table = table.Name, Id = change.RowId, Key = keyValues, Op = RowOp.Insert, Values = now! });
                continue;
            }

            if (now is null)
            {
                rows.Add(new RowChange { Table = table.Name, Id = change.RowId, Key = keyValues, Op = RowOp.Delete, Values = before });
                continue;
            }

            Dictionary<string, object?> old = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> delta = new(StringComparer.OrdinalIgnoreCase);
            foreach ((string column, object? value) in now)
            {
                object? previous = before.GetValueOrDefault(column);
                // Only changed columns enter Old; Values still carries the whole current row.
                if (SyncValues.Same(previous, value))
                {
                    continue;
                }

                // The column's shared meaning, not this machine's database type: a workstation
                // can hold sqlite while the server column is numeric and sums.
                old[column] = previous;
                // A delta is recorded only where one can be computed; otherwise the column travels
                // just as its new and old values.
                if (SyncTables.ClassOf(table.Name, column) == ColumnClass.Accumulator &&
                    SyncValues.Delta(previous, value) is { } amount)
                {
                    delta[column] = amount;
                }
            }

            // An update that left every column equal is not sent.
            if (old.Count == 0)
            {
                continue;
            }

            rows.Add(new RowChange
            {
                Table = table.Name,
                Id = change.RowId,
                Key = keyValues,
                Op = RowOp.Update,
                Values = now,
                Old = old,
                Delta = delta,
            });
        }

        return rows;
    }

    /// <summary>
    /// What the row being edited was before the transaction — from the capture trigger's image,
    /// cast to this machine's columns (<see cref="SyncSchema.FromJsonbRow"/>) and checked as the
    /// row it claims to be. Null when the transaction created the row, or when the image is for
    /// a different row: a rolled-back insert's sequence value can be handed to an unrelated
    /// row, and reading that image in its place would capture a change to rows <em>that</em>
    /// transaction did not make.
    /// </summary>
    private static Dictionary<string, object?>? Before(TableShape shape, PgCapture.Change change, IReadOnlyList<object?>? key)
    {
        // An insert has no earlier image even when the capture carries one.
        if (change.Op == 'I' || change.Old is null)
        {
            return null;
        }

        Dictionary<string, object?> image = SyncSchema.FromJsonbRow(shape, change.Old);
        if (shape.IdColumn is { } id)
        {
            // The image must hold the id as a long equal to the captured id; any other type counts
            // as a mismatch.
            return image.GetValueOrDefault(id) is long read && read == change.RowId ? image : null;
        }

        // Every key column must match by position; with no key the image is rejected.
        return key is not null && shape.KeyColumns.Select((c, i) => SyncValues.Same(image.GetValueOrDefault(c), key[i])).All(s => s)
            ? image
            : null;
    }

    private static IReadOnlyList<object?> KeyValues(TableShape shape, string? json)
    {
        if (json is null)
        {
            return [];
        }

        using JsonDocument document = JsonDocument.Parse(json);
        // A value beyond the known key columns is converted with no type.
        return [.. document.RootElement.EnumerateArray().Select((e, i) => SyncSchema.FromJsonb(e,
            i < shape.KeyColumns.Count ? shape.Types.GetValueOrDefault(shape.KeyColumns[i]) : null))];
    }

    /// <summary>The id a change will carry (design §5.2.3) — assigned before the rows, because a line names its receipt.</summary>
    public static string NewTxn(DbSession session) => Ids.New(session.Database.Clock.Now);
}
