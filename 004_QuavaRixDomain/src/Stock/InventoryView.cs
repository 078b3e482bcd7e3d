using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Stock;

/// <summary>The inventory screen's pure view logic — search filter, low-stock id set, batch
/// grouping and the summary pill, plus the empty-state texts — with no UI.</summary>
public static class InventoryView
{
    /// <summary>Inventory/Reports search filter: match on product name, batch number, company,
    /// technical name or registration number, case-insensitive. An empty term matches all.</summary>
    public static bool Matches(ProductBatch b, string searchLower)
    {
        // Callers must pass the term already lowercased; an empty term short-circuits to match
        // everything.
        if (searchLower.Length == 0)
        {
            return true;
        }
        // Nullable fields count as no match; BatchNumber is assumed non-null.
        return (b.ProductName?.ToLowerInvariant().Contains(searchLower, StringComparison.Ordinal) ?? false)
            || b.BatchNumber.ToLowerInvariant().Contains(searchLower, StringComparison.Ordinal)
            || (b.Company?.ToLowerInvariant().Contains(searchLower, StringComparison.Ordinal) ?? false)
            || (b.TechnicalName?.ToLowerInvariant().Contains(searchLower, StringComparison.Ordinal) ?? false)
            || (b.RegistrationNo?.ToLowerInvariant().Contains(searchLower, StringComparison.Ordinal) ?? false);
    }

    /// <summary>Product ids in the LOW stock bucket (≤ reorder level, > 0), for chip/card colors.</summary>
    public static IReadOnlySet<long> LowStockProductIds(IEnumerable<Product> products, int shopThreshold) =>
        products
            .Where(p => p.Quantity > 0m && p.Quantity <= StockAlerts.ReorderLevel(p, shopThreshold))
            .Select(p => p.Id)
            .ToHashSet();

    /// <summary>Batches grouped by product id, preserving each product's batch order.</summary>
    public static IReadOnlyDictionary<long, IReadOnlyList<ProductBatch>> Group(IEnumerable<ProductBatch> batches)
    {
        // First-seen insertion keeps each product's batches in input order.
        var map = new Dictionary<long, List<ProductBatch>>();
        foreach (ProductBatch b in batches)
        {
            if (!map.TryGetValue(b.ProductId, out List<ProductBatch>? list))
            {
                map[b.ProductId] = list = [];
            }
            list.Add(b);
        }
        return map.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<ProductBatch>)kv.Value);
    }

    /// <summary>(products, batches, stock value) of the current dataset slice.</summary>
    public static (int Products, int Batches, decimal StockValue) Summary(
        IReadOnlyDictionary<long, IReadOnlyList<ProductBatch>> grouped)
    {
        // Counts products as groups, so a product with no batches in the slice does not appear.
        int batches = grouped.Values.Sum(b => b.Count);
        decimal value = grouped.Values.SelectMany(b => b).Sum(b => b.StockValue);
        return (grouped.Count, batches, value);
    }

    /// <summary>Empty-state text by tab.</summary>
    public static string EmptyText(string tab) => tab switch
    {
        "expiring" => "No expiring batches",
        "expired" => "No expired batches",
        "low" => "No low stock items",
        _ => "No stock found",
    };
}
