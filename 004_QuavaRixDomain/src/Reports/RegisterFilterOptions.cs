/*
 * Builds the sorted, distinct category, company and product-type lists a register can be filtered
 * by from one product list.
 */
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// The distinct values a register can be narrowed by, computed once from the product
/// catalogue.
/// </summary>
public sealed record RegisterFilterOptions(
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Companies,
    IReadOnlyList<string> ProductTypes)
{
    public static RegisterFilterOptions From(IEnumerable<Product> products)
    {
        // Materialised once so the three projections below read the same items without
        // re-enumerating the source.
        var all = products.ToList();
        return new RegisterFilterOptions(
            Categories: Distinct(all.Select(p => p.CategoryName)),
            Companies: Distinct(all.Select(p => p.Company ?? "— Unknown —")),
            ProductTypes: Distinct(all.Select(p => p.ProductType)));
    }

    /// <summary>
    /// Drops blank values, de-duplicates case-sensitively, then sorts case-insensitively, so "acme"
    /// and "Acme" both stay, side by side.
    /// </summary>
    internal static IReadOnlyList<string> Distinct(IEnumerable<string> values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v))
              .Select(v => v)
              .Distinct(StringComparer.Ordinal)
              .Order(StringComparer.OrdinalIgnoreCase)
              .ToList();
}
