using System.Globalization;
using System.Text;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// The json list behind a batch-allocated sale: it names the batches and the
/// quantity drawn from each, for a reversal to read back.
/// </summary>
public static class BatchAllocations
{
    /// <summary>
    /// The json of the allocations. Keys in order: batch_id then qty. qty is
    /// written in the same textual form the legacy app used for a double.
    /// </summary>
    public static string ToJson(IEnumerable<BatchAllocation> allocations)
    {
        // The json is built by hand rather than serialized so the key order and the qty text stay
        // fixed for reversals to read back.
        var b = new StringBuilder("[");
        var first = true;
        foreach (var a in allocations)
        {
            if (!first) b.Append(',');
            first = false;
            // Batch id uses invariant culture so a locale never inserts group separators into the
            // number.
            b.Append("{\"batch_id\":").Append(a.BatchId.ToString(CultureInfo.InvariantCulture))
             .Append(",\"qty\":").Append(DartText.ToDartString(Dec.ToReal(a.Qty)))
             .Append('}');
        }
        return b.Append(']').ToString();
    }

    /// <summary>
    /// Reads a recorded allocation list back.
    /// </summary>
    /// <remarks>
    /// Empty or malformed json reads as no allocations. Non-object rows are
    /// skipped; a row whose batch_id or qty is not a number voids the whole list.
    /// </remarks>
    public static IReadOnlyList<BatchAllocation> Parse(string? json)
    {
        // Null and empty both read as no allocations, which sends ForReversal to its single-batch
        // fallback.
        if (string.IsNullOrEmpty(json)) return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];

            var found = new List<BatchAllocation>();
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                // A non-object row is skipped, but a missing batch_id or qty throws
                // KeyNotFoundException and voids the whole list.
                if (row.ValueKind != JsonValueKind.Object) continue;
                var id = row.GetProperty("batch_id");
                var q = row.GetProperty("qty");
                if (id.ValueKind != JsonValueKind.Number
                    || q.ValueKind != JsonValueKind.Number) return [];
                // The id is read as a double and truncated, so 12.9 reads as batch 12; an id
                // beyond the long range is not caught here.
                found.Add(new BatchAllocation((long)Math.Truncate(id.GetDouble()), Dec.FromReal(q.GetDouble())));
            }
            return found;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException or OverflowException)
        {
            return [];
        }
    }

    /// <summary>
    /// The batches a reversal restores. Where the sale carries no allocation
    /// list, the single batch it named reads at the full quantity.
    /// </summary>
    public static IReadOnlyList<BatchAllocation> ForReversal(string? allocationsJson, long? batchId, decimal quantity)
    {
        var parsed = Parse(allocationsJson);
        // A recorded list wins over the single batch id, even where the two disagree.
        if (parsed.Count > 0) return parsed;
        return batchId is { } b ? [new BatchAllocation(b, quantity)] : [];
    }

    /// <summary>
    /// The batch part of a reversal's payload. A batch that still exists
    /// carries its row identity; one that is gone carries null.
    /// </summary>
    public static IReadOnlyList<object?> Payload(DbSession session, IEnumerable<BatchAllocation> allocations) =>
        allocations.Select(a => (object?)new
        {
            // Each existing batch costs a lookup, so a long list means one query per row.
            batch_id = a.BatchId,
            identity = StockMovements.BatchExists(session, a.BatchId)
                ? RowIdentity.For(session, "product_batches", a.BatchId) : null,
            qty = a.Qty,
        }).ToList();
}
