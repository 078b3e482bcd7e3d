using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Sales;

public sealed record AddToCartPlan(
    string? Refusal,
    IReadOnlyList<ProductBatch> InStock,
    bool NeedsPicker,
    ProductBatch? AutoPicked,
    decimal Sellable);

public sealed record LooseOffer(bool Offered, decimal? KgPerBag);

/// <summary>The rules in front of the till: what a product's stock may be sold
/// as, and what parchoon will cut it into.</summary>
public static class TillStock
{
    public const string ProductNotFound = "Product not found";

    /// <summary>The one place the pickable batches are decided: has stock, and isn't
    /// past its expiry.</summary>
    public static AddToCartPlan Plan(Product product, IReadOnlyList<ProductBatch> batchesWithStock, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(batchesWithStock);

        // Zero and negative quantities are dropped before anything else, so an emptied batch
        // neither counts as spoiled nor becomes pickable.
        var withStock = batchesWithStock.Where(b => b.Quantity > 0).ToList();
        var usable = withStock.Where(b => !b.IsExpired(today)).ToList();
        var spoiled = withStock.Where(b => b.IsExpired(today)).Sum(b => b.Quantity);

        // Refusal names the expired quantity only when some exists; otherwise it is a plain
        // out-of-stock, and Sellable is zero either way.
        if (usable.Count == 0)
        {
            return new AddToCartPlan(
                spoiled > 0
                    ? $"{product.Name}: only expired stock is left ({spoiled.ToStringAsFixed(0)}). Expired goods cannot be sold."
                    : $"{product.Name} is out of stock",
                usable, NeedsPicker: false, AutoPicked: null, Sellable: 0m);
        }

        var packs = usable.Select(b => b.PackSize ?? string.Empty).ToHashSet(StringComparer.Ordinal);
        // A single distinct pack size still counts as "mixed" when it is non-empty; only batches
        // that all lack a pack size are treated as one kind.
        var mixedPacks = packs.Count > 1 || (packs.Count == 1 && packs.First().Length > 0);
        // Sellable sums every usable batch, not just the picked one, e.g. 4 + 6 gives 10.
        var sellable = usable.Sum(b => b.Quantity);

        // The picker shows only when there is a real choice: named packs across two or more
        // batches. Otherwise the first usable batch is taken, e.g. three unnamed batches auto-pick
        // batch one.
        var pick = mixedPacks && usable.Count > 1;
        return new AddToCartPlan(
            Refusal: null,
            InStock: usable,
            NeedsPicker: pick,
            AutoPicked: pick ? null : usable[0],
            Sellable: sellable);
    }

    /// <summary>Whether this pick can be had loose, and the kg a bag holds. One line
    /// decides both, so the dialog's tick and the line's price cannot disagree.</summary>
    public static LooseOffer Loose(Product product, ProductBatch batch, bool parchoonEnabled)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(batch);

        var kg = ParchoonPolicy.ResolveKgPerBag(product.BagWeightKg, batch.PackSize);
        return new LooseOffer(ParchoonPolicy.IsLooseOffered(parchoonEnabled, kg), kg);
    }

    /// <summary>Puts a sale on the cart, loose or packed. The picker never merges bags:
    /// a premium 1 kg bag and a Namkeen 2 kg bag are decided, not accidentally joined.</summary>
    public static void Place(PosCart cart, Product product, ProductBatch batch, decimal sellable,
        decimal? looseKg = null, decimal? kgPerBag = null)
    {
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(batch);

        // A loose kg turns this into a weighed line; it then must carry kg per bag, or it is
        // refused rather than priced wrongly.
        if (looseKg is { } kg)
        {
            if (kgPerBag is not { } bag)
                throw new ArgumentException("A loose line needs its kg per bag.", nameof(kgPerBag));

            cart.AddLoose(product, kg, bag,
                batchId: batch.Id, batchNumber: batch.BatchNumber, packSize: batch.PackSize,
                unitType: batch.UnitType, availableStock: sellable);
            return;
        }

        // Packed sales always go on as a single unit.
        cart.AddProduct(product, 1,
            batchId: batch.Id, batchNumber: batch.BatchNumber, packSize: batch.PackSize,
            unitType: batch.UnitType, availableStock: sellable);
    }
}
