using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// Narrows a report to chosen categories, companies and product types.
/// </summary>
/// <remarks>
/// Each dimension that names nothing lets everything through; a filter that
/// names nothing at all leaves every list as it was.
/// </remarks>
public sealed record RegisterFilter(
    IReadOnlyCollection<string>? Categories = null,
    IReadOnlyCollection<string>? Companies = null,
    IReadOnlyCollection<string>? ProductTypes = null
)
{
    /// <summary>How many names the subtitle prints before it starts counting the rest.</summary>
    private const int NamesShown = 3;

    /// <summary>True when nothing is chosen, in which case nothing is narrowed.</summary>
    public bool IsEmpty => None(Categories) && None(Companies) && None(ProductTypes);

    /// <summary>
    /// Whether one product belongs in the set.
    /// </summary>
    /// <remarks>
    /// A product with no company is compared as <c>— Unknown —</c>, so it can be
    /// chosen under that name.
    /// </remarks>
    public bool Matches(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        // A null category or product type fails any dimension that names values. A null company
        // instead becomes "— Unknown —" and can be chosen under that name.
        return Passes(Categories, product.CategoryName)
               && Passes(Companies, product.Company ?? "— Unknown —")
               && Passes(ProductTypes, product.ProductType);
    }

    /// <summary>The line a filtered register carries in its subtitle, or <see langword="null"/> when there is nothing to say.</summary>
    /// <remarks>
    /// Only dimensions that were chosen are named.
    /// </remarks>
    public string? Describe()
    {
        string[] lines = new[]
        {
            Line("Category", Categories),
            Line("Company", Companies),
            Line("Type", ProductTypes),
        }.Where(line => line is not null).ToArray()!;

        // Describe returns null for an empty filter, so Titled hands back the document unchanged
        // and adds no empty separator.
        return IsEmpty ? null : string.Join("  ·  ", lines);
    }

    /// <summary>
    /// Names the narrowing in a register's own subtitle, so a printed report
    /// declares its scope.
    /// </summary>
    public RegisterDocument Titled(RegisterDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        string? suffix = Describe();
        if (suffix is null)
        {
            return document;
        }

        // The suffix goes after any subtitle already there. A document with no subtitle takes the
        // suffix alone, so it never begins with a separator.
        return document with { Subtitle = document.Subtitle is null ? suffix : $"{document.Subtitle}  ·  {suffix}" };
    }

    /// <summary>
    /// Builds a filter from three pipe-separated strings, one entry per chosen
    /// name, each empty when nothing is chosen.
    /// </summary>
    public static RegisterFilter Parse(string? categories, string? companies, string? productTypes) =>
        new(Split(categories), Split(companies), Split(productTypes));

    /// <summary>Splits a pipe-separated list into trimmed, distinct, non-empty names.</summary>
    public static IReadOnlyList<string> Split(string? names) =>
        (names ?? string.Empty)
        .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>True when nothing under this dimension is narrowed.</summary>
    private static bool None(IReadOnlyCollection<string>? chosen) => chosen is null || chosen.Count == 0;

    /// <summary>Whether a value is allowed through one dimension of the filter.</summary>
    /// <remarks>
    /// An unnamed dimension passes everything, including missing values; a named
    /// one passes only values it lists.
    /// </remarks>
    private static bool Passes(IReadOnlyCollection<string>? chosen, string? value) =>
        None(chosen) || value is not null && chosen!.Contains(value);

    /// <summary>One dimension's share of <see cref="Describe"/>, with the overflow counted rather than cut.</summary>
    private static string? Line(string label, IReadOnlyCollection<string>? chosen)
    {
        if (None(chosen))
        {
            return null;
        }

        string shown = string.Join(", ", chosen!.Take(NamesShown));
        // Past three names, the rest are counted rather than listed. Five categories print as the
        // first three followed by "+2 more".
        return chosen!.Count <= NamesShown
            ? $"{label}: {shown}"
            : $"{label}: {shown} +{chosen.Count - NamesShown} more";
    }

    /// <summary>
    /// The ids of the products a filter allows through.
    /// </summary>
    public HashSet<long> Passing(IEnumerable<Product> products) =>
        products.Where(Matches).Select(p => p.Id).ToHashSet();

    /// <summary>The products the filter allows through, or the list as it was when nothing is chosen.</summary>
    public IReadOnlyList<Product> Apply(IReadOnlyList<Product> products) =>
        IsEmpty ? products : products.Where(Matches).ToList();

    /// <summary>Keeps only the batches of passing products.</summary>
    public IReadOnlyList<ProductBatch> Apply(IReadOnlyList<ProductBatch> batches, IReadOnlySet<long> passing) =>
        IsEmpty ? batches : batches.Where(b => passing.Contains(b.ProductId)).ToList();

    /// <summary>What fraction of a document's item total survived the narrowing, never more than all of it.</summary>
    /// <remarks>
    /// A document with no positive item total counts as kept whole.
    /// </remarks>
    private static decimal Share(decimal part, decimal whole) => whole <= 0 ? 1m : Math.Min(1m, part / whole);

    /// <summary>Applies the filter to a sales register, pro-rating the paid and balance lines by item share.</summary>
    /// <remarks>
    /// A sale keeps only its passing items and drops out when none pass; its total
    /// becomes the sum of the kept items.
    /// </remarks>
    public IReadOnlyList<Sale> Apply(IReadOnlyList<Sale> sales, IReadOnlySet<long> passing)
    {
        // With no filter, the same list is returned as it was, and the passing set is never read.
        if (IsEmpty)
        {
            return sales;
        }

        var kept = new List<Sale>();
        foreach (var sale in sales)
        {
            // Items are matched by product id against the passing set, not through Matches. The
            // caller must build that set with Passing from the same filter.
            var items = sale.Items.Where(i => passing.Contains(i.ProductId)).ToList();
            // A sale with no passing items is left out entirely rather than shown at zero.
            if (items.Count == 0)
            {
                continue;
            }

            // Share is the kept item total over the whole item total, capped at 1. For example,
            // kept items of 300 out of 1200 give 0.25, so a paid amount of 1000 becomes 250.00.
            decimal share = Share(items.Sum(i => i.Total), sale.Items.Sum(i => i.Total));
            kept.Add(sale with
            {
                Items = items,
                Total = items.Sum(i => i.Total),
                PaidAmount = Math.Round(sale.PaidAmount * share, 2, MidpointRounding.AwayFromZero),
                Balance = Math.Round(sale.Balance * share, 2, MidpointRounding.AwayFromZero),
            });
        }

        return kept;
    }

    /// <summary>Applies the filter to a purchase register, pro-rating the paid and balance lines by item share.</summary>
    public IReadOnlyList<Purchase> Apply(IReadOnlyList<Purchase> purchases, IReadOnlySet<long> passing)
    {
        if (IsEmpty)
        {
            return purchases;
        }

        var kept = new List<Purchase>();
        foreach (var purchase in purchases)
        {
            var items = purchase.Items.Where(i => passing.Contains(i.ProductId)).ToList();
            if (items.Count == 0)
            {
                continue;
            }

            // This is the same share rule as for sales. A purchase whose item total is zero or
            // negative keeps its full paid and balance amounts.
            decimal share = Share(items.Sum(i => i.Total), purchase.Items.Sum(i => i.Total));
            kept.Add(purchase with
            {
                Items = items,
                Total = items.Sum(i => i.Total),
                PaidAmount = Math.Round(purchase.PaidAmount * share, 2, MidpointRounding.AwayFromZero),
                Balance = Math.Round(purchase.Balance * share, 2, MidpointRounding.AwayFromZero),
            });
        }

        return kept;
    }

}
