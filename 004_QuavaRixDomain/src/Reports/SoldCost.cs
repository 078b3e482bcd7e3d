using System.Globalization;

using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// The cost behind a line of goods sold, valued against the bag that was
/// opened rather than against whatever the product costs today.
/// </summary>
public static class SoldCost
{
    /// <summary>Joins the batch a line sold from, so its real cost is readable.</summary>
    public static string Join(string line, string batch)
        => $"LEFT JOIN product_batches {batch} ON {batch}.id = {line}.batch_id";

    /// <summary>
    /// The unit cost of a line's bag, the price the line carries as a fallback.
    /// </summary>
    public static string UnitSql(string line, string batch)
        => $"(CASE WHEN {batch}.purchase_price > 0 THEN {batch}.purchase_price ELSE {line}.purchase_price END)";

    /// <summary>True exactly when a line drew from more than one batch.</summary>
    public static string MixedSql(string line)
        => $"({line}.batch_allocations LIKE '%}},%')";

    /// <summary>True for a line with one batch in its ledger (or none at all).</summary>
    public static string SingleSql(string line)
        => $"({line}.batch_allocations IS NULL OR {line}.batch_allocations NOT LIKE '%}},%')";

    /// <summary>
    /// The unit cost of a single-batch line's bag, or 0 when it drew from more
    /// than one, whose unit is no line in the ledger.
    /// </summary>
    public static string SingleUnitSql(string line, string batch)
        => $"(CASE WHEN {MixedSql(line)} THEN 0 ELSE {UnitSql(line, batch)} END)";

    /// <summary>
    /// The cost of quantity drawn across several batches, each at its own unit
    /// cost, weighted by how much was drawn from it.
    /// </summary>
    /// <remarks>
    /// A batch missing from <paramref name="batchCosts"/> (deleted) falls back to
    /// the product's stored purchase price, so the result never silently drops
    /// stock that was sold.
    /// </remarks>
    public static decimal Mixed(
        string                          allocations,
        decimal                         storedPrice,
        decimal                         quantity,
        IReadOnlyDictionary<long, decimal> batchCosts)
    {
        var drawn = 0m;
        var spent = 0m;
        foreach (var (batchId, qty) in Allocations(allocations))
        {
            // A batch with no recorded cost, or a cost of zero or less, is valued at the line's
            // stored price.
            var unit = batchCosts.TryGetValue(batchId, out var cost) && cost > 0 ? cost : storedPrice;
            drawn += qty;
            spent += qty * unit;
        }

        // The spend is averaged per drawn unit and scaled to the line's quantity; 2 at 10 plus 3
        // at 20 drawn, quantity 5, gives 80. With nothing drawn, the stored price covers the whole
        // quantity.
        return drawn <= 0 ? Dec.Round(storedPrice * quantity) : Dec.Round(spent * quantity / drawn);
    }

    /// <summary>A mixed line's own ledger, decoded; malformed JSON reads as empty.</summary>
    public static IReadOnlyList<(long BatchId, decimal Qty)> Allocations(string? json)
    {
        // Null or blank allocations mean no ledger, so the caller falls back to the stored price.
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // Anything but a JSON array reads as no allocations.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return [];

            var result = new List<(long, decimal)>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // Entries without a numeric batch_id and qty are skipped rather than failing the
                // whole ledger.
                if (element.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                if (!element.TryGetProperty("batch_id", out var batch)
                    || batch.ValueKind != System.Text.Json.JsonValueKind.Number) continue;
                if (!element.TryGetProperty("qty", out var qty)
                    || qty.ValueKind != System.Text.Json.JsonValueKind.Number) continue;
                // The raw text is parsed as decimal to keep its exact digits.
                if (!decimal.TryParse(qty.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)) continue;
                result.Add((batch.GetInt64(), Dec.Round(amount)));
            }

            return result;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON reads as empty, like a missing ledger.
            return [];
        }
    }

    /// <summary>
    /// The unit cost of every batch any of the allocations drew from.
    /// </summary>
    public static IReadOnlyDictionary<long, decimal> BatchCosts(DbSession session, IEnumerable<string?> allocations)
    {
        // Distinct ids keep each batch in only one query.
        var ids = allocations.SelectMany(Allocations).Select(a => a.BatchId).Distinct().ToList();
        var costs = new Dictionary<long, decimal>();

        // Ids go in chunks of 500 to keep each IN list bounded; the ids are numbers parsed from
        // JSON, so only digits reach the SQL.
        foreach (var chunk in ids.Chunk(500))
        {
            foreach (var row in session.Query(
                "SELECT id, purchase_price FROM product_batches WHERE id IN (" + string.Join(',', chunk) + ")"))
            {
                costs[row.Long("id")] = row.Dec("purchase_price");
            }
        }

        return costs;
    }

    /// <summary>
    /// The cost of goods sold across several batches, each line valued from its
    /// own allocations.
    /// </summary>
    /// <remarks>
    /// <paramref name="lines"/> is each line's <c>batch_allocations</c> column,
    /// its own cost price and its quantity. Batch costs are read in chunks of
    /// 500 ids, not once per line.
    /// </remarks>
    public static decimal SumMixed(DbSession session, IReadOnlyList<(string Allocations, decimal Price, decimal Quantity)> lines)
    {
        // With no lines there is nothing to look up, so no query is run.
        if (lines.Count == 0) return 0;

        var costs = BatchCosts(session, lines.Select(l => l.Allocations));
        return lines.Aggregate(0m, (sum, l) => sum + Mixed(l.Allocations, l.Price, l.Quantity, costs));
    }
}
