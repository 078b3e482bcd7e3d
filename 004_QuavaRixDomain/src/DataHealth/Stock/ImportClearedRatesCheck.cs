using System.Globalization;
using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Stock;

/// <summary>
/// An Excel import in update mode used to write the trade and the loose rate as 0 onto
/// every updated product: every active product whose trade or loose rate is 0 today but
/// was last sold at a price. The last prices are still in the bill lines: the list names
/// the product and the price.
/// </summary>
public sealed class ImportClearedRatesCheck : IStockCheck
{
    public string Bug => "D29";
    public string Title => "Products whose trade or loose rate is 0 but was used before";
    public string Explanation =>
        "An Excel import in update mode used to set the trade (wholesale) and loose (parchoon) rates of every updated product to 0. These products have a 0 rate today although earlier bills sold them at a price. Check the rate on the product. Imports no longer change these rates.";

    public IReadOnlyList<StockFinding> Find(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var list = new List<StockFinding>();
        // The latest priced wholesale line per product is the one with the highest id, taken as
        // the last trade price.
        foreach (DbRow r in session.Query(
            """
            SELECT p.id, p.name, wi.sale_price AS last_trade
            FROM products p
            JOIN (SELECT product_id, MAX(id) AS last_id FROM wholesale_sale_items WHERE sale_price > 0 GROUP BY product_id) last
              ON last.product_id = p.id
            JOIN wholesale_sale_items wi ON wi.id = last.last_id
            WHERE p.is_active = 1 AND COALESCE(p.wholesale_price, 0) <= 0
            ORDER BY p.id
            """))
            list.Add(new("products", r.Long("id"), r.Text("name") ?? string.Empty,
                $"Trade rate is 0; last sold wholesale at Rs {Amount(r.Dec("last_trade"))}."));
        // A loose rate is checked only on bagged products that are not sold by the Kg already,
        // with the latest loose line giving the last price.
        foreach (DbRow r in session.Query(
            """
            SELECT p.id, p.name, p.bag_weight_kg, si.sale_price AS last_loose
            FROM products p
            JOIN (SELECT product_id, MAX(id) AS last_id FROM sale_items WHERE unit_type = @loose AND sale_price > 0 GROUP BY product_id) last
              ON last.product_id = p.id
            JOIN sale_items si ON si.id = last.last_id
            WHERE p.is_active = 1 AND COALESCE(p.bag_weight_kg, 0) > 0 AND COALESCE(p.parchoon_price, 0) <= 0
              AND COALESCE(p.unit_type, '') <> @loose
            ORDER BY p.id
            """, new { loose = "Kg" }))
            list.Add(new("products", r.Long("id"), r.Text("name") ?? string.Empty,
                $"Loose rate is 0 ({Amount(r.Dec("bag_weight_kg"))} kg bag); last sold loose at Rs {Amount(r.Dec("last_loose"))} a kg."));
        // A product with both rates cleared appears twice, once for each rate; ordering by id
        // keeps those two findings next to each other.
        return [.. list.OrderBy(f => f.Id)];
    }

    /// <summary>
    /// Thousands are grouped and at most two decimals are kept, with trailing zeros dropped: 1234.5
    /// prints as 1,234.5 and 1234 as 1,234.
    /// </summary>
    internal static string Amount(decimal value) => value.ToString("#,0.##", CultureInfo.InvariantCulture);
}
