using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Parchoon;

/// <summary>
/// The pure rules a counter asks before offering a loose sale: the feature is
/// on, the batch carries a kg figure that means something, a rate is set, and
/// there is stock to sell.
///
/// <para>None of it breaks bags, changes money or writes a ledger line; every
/// one is a test the counter runs before it lets the cashier near a sale.</para>
/// </summary>
public static class ParchoonPolicy
{
    /// <summary>The line every counter shows when the feature is on but no rate is set.</summary>
    public const string NoLooseRateMessage = "Set a parchoon rate on this product to sell loose";

    /// <summary>Kg per bag: the bag weight when it is at least the minimum,
    /// otherwise what the batch's pack size means.</summary>
    public static decimal? ResolveKgPerBag(decimal bagWeightKg, string? batchPackSize)
        => bagWeightKg >= ParchoonMath.MinimumBagKg
            ? bagWeightKg
            : ParchoonMath.ParsePackSize(batchPackSize).KgPerBag;

    /// <summary>Whether the loose button is offered at all: the feature is
    /// switched on and kg per bag is known. <paramref name="parchoonEnabled"/>
    /// is the caller's reading of the setting.</summary>
    public static bool IsLooseOffered(bool parchoonEnabled, decimal? kgPerBag) =>
        parchoonEnabled && kgPerBag is not null;

    /// <summary>
    /// Whether a FULL bag can be sold at all.
    /// </summary>
    public static bool CanSellFullBag(decimal batchQuantity, decimal kgPerBag) =>
        ParchoonMath.SplitStock(batchQuantity, kgPerBag).Bags > 0;

    /// <summary>
    /// Whether a LOOSE sale can be offered. The rate is per Kg (plan 15);
    /// <paramref name="parchoonPrice"/> must be set.
    /// </summary>
    public static bool CanSellLoose(decimal parchoonPrice) => parchoonPrice > 0;

    /// <summary>The quick-fill chips a counter shows — 5, 10 and 25 kg where
    /// they are less than a whole bag.</summary>
    public static IReadOnlyList<decimal> QuickKgChips(decimal kgPerBag) =>
        new[] { 5m, 10m, 25m }.Where(k => k < kgPerBag).ToList();

    /// <summary>
    /// Whether what is typed is a sale the device can make: a positive kg the
    /// batch can fully satisfy.
    /// </summary>
    public static bool IsValidLooseEntry(decimal kg, LooseSale plan) => kg > 0 && plan.IsPossible;

    /// <summary>The note a counter prints under an entry: none, the
    /// bags-to-open note, or the not-in-stock note.</summary>
    public static string? LooseEntryNote(decimal batchQuantity, decimal kgPerBag, decimal kg)
    {
        LooseSale plan = ParchoonMath.PlanLooseSale(batchQuantity, kgPerBag, kg);
        // The not-in-stock note takes precedence; at zero kg it is skipped and, with no bags to
        // open, no note shows.
        if (kg > 0 && !plan.IsPossible) return "Only " + ParchoonMath.Label(batchQuantity, kgPerBag) + " in stock.";
        if (plan.BagsToOpen <= 0) return null;
        string bagWord = plan.BagsToOpen == 1 ? "bag" : "bags";
        // States the loose kg on hand, the bags to open and the resulting stock, in that order.
        return $"Only {StockText.Qty(plan.LooseAvailableKg)} Kg is open. {ParchoonMath.Int(plan.BagsToOpen)} more {bagWord} will be opened for this sale.\n" +
               $"Stock after: {ParchoonMath.Label(plan.NewQuantityBags, kgPerBag)}";
    }
}
