using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Catalog;

/// <summary>
/// The catalog's narrowing, exactly as <c>CatalogBloc._matches</c> computes it — the rules the
/// tested repository contract pins, lifted out so the list screen and its tests share one
/// implementation rather than each restating the threshold.
/// </summary>
public static class ProductListFilter
{
    /// <summary>
    /// Dart <c>ProductListFilter.all</c> — no narrowing. The screen means this when its selected
    /// value is <c>null</c> (the API's <c>company: null</c>, `api.md`).
    /// </summary>
    public const string All = "All";

    /// <summary>
    /// One product against the three controls. The search is case-insensitive over name, company
    /// and barcode, <b>not</b> formulation type: the list answers "do I have this and where is
    /// it", and a search for a company should not also answer "show me everything I hold of that
    /// formulation across four companies". It is still a <c>contains</c> over arbitrary text —
    /// never see it handed whitespace and meant as an <c>AND</c> join (see <c>DL-011</c>).
    /// </summary>
    public static bool Matches(Product p, string searchLower, string category = All, string company = All)
    {
        // searchLower must already be lower-cased by the caller; only the product fields are
        // lowered here. An empty search matches every product.
        var matchesSearch = searchLower.Length == 0 ||
                            p.Name.ToLowerInvariant().Contains(searchLower, StringComparison.Ordinal) ||
                            (p.Company?.ToLowerInvariant().Contains(searchLower, StringComparison.Ordinal) ?? false) ||
                            (p.Barcode?.ToLowerInvariant().Contains(searchLower, StringComparison.Ordinal) ?? false);

        // The category and company comparisons are exact and case-sensitive, unlike the search.
        var matchesCategory = category == All || p.CategoryName == category;
        var matchesCompany = company == All || p.Company == company;

        return matchesSearch && matchesCategory && matchesCompany;
    }

    /// <summary>
    /// The companies worth offering, sorted case-sensitively as SQLite's <c>ORDER BY DISTINCT</c>
    /// does (which Dart reproduced with <c>String.compareTo</c>). Never-set (<c>NULL</c>) and
    /// blank companies are left out: a choice nobody's product carries filters down to nothing.
    ///
    /// <para>
    /// A current choice that no longer matches anything — its products edited away, or synced off
    /// the till — is re-added so the dropdown keeps showing it (the filter answers empty). Dart's
    /// dropdown reissued its own <c>All</c>/<c>Category</c> constants when that happened, which
    /// since `DL-CAT-17` could coincide with a supplier legitimately named that; the shared
    /// constant the new <c>null</c> sentinel has to use makes the guard here load-bearing. Sound
    /// for every caller today: the companies read is unscoped (all rows, everywhere a user can be
    /// scoped to), so the only party who never sees a company cannot be holding a filter on one.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> Companies(IEnumerable<Product> products, string selected = All)
    {
        // Null and empty companies are dropped, and sorting is ordinal, so "Zeta" comes before
        // "alpha".
        var companies = products
            .Select(p => p.Company)
            .OfType<string>()
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();

        // The selected value goes first, ahead of the sorted list, so a stale choice stays visible
        // without upsetting the order of the rest.
        if (selected != All && !companies.Contains(selected, StringComparer.Ordinal))
            companies.Insert(0, selected);

        return companies;
    }

    /// <summary>Dart <c>ListProductRow.stockLevel</c> — which chip, if any.</summary>
    public static StockLevel StockLevel(Product p) =>
        p.IsOutOfStock ? Domain.Stock.StockLevel.Out
        : p.IsLowStock ? Domain.Stock.StockLevel.Low
        : Domain.Stock.StockLevel.Ok;
}
