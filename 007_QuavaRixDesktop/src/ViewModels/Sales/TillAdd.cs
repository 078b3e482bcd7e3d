using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Returns;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// Puts a product on a till's cart the way POS Billing and Wholesale both do: the stock plan, the
/// batch picker when one is needed, and the full-bag-or-loose question for a bagged product.
/// </summary>
internal static class TillAdd
{
    /// <returns>The placed line's batch and whether it went loose; null when nothing was placed.</returns>
    public static async Task<(long BatchId, bool IsLoose)?> PlaceAsync(
        DialogPageViewModel host, Toasts toasts, PosCart cart, Product product,
        IReadOnlyList<ProductBatch> allBatches, DateOnly today, bool parchoonEnabled, string saleType, CartScope scope)
    {
        // POS Billing's rule, same function, one place. Candidate selection (and the warned
        // stale batch) stay here, where the backend is in reach.
        AddToCartPlan plan = TillStock.Plan(product, allBatches, today);
        if (plan.Refusal is { } rule)
        {
            toasts.Error(rule, "Cannot add");
            return null;
        }

        ProductBatch? batch = plan.AutoPicked;
        if (plan.NeedsPicker)
        {
            List<ProductBatch> expired = allBatches.Where(b => b.Quantity > 0 && b.IsExpired(today)).ToList();
            // Expired batches that still hold stock are passed to the picker along with the ones
            // in stock.
            batch = await host.ShowAsync<ProductBatch?>(new BatchPickerDialog(product, plan.InStock, expired));
        }
        // Closing the picker, or a plan with no batch, adds nothing.
        if (batch is null) return null;

        decimal? looseKg = null;
        LooseOffer loose = TillStock.Loose(product, batch, parchoonEnabled);
        if (loose.Offered && loose.KgPerBag is { } kgPerBag)
        {
            ParchoonChoice choice = await host.ShowAsync<ParchoonChoice>(new ParchoonPickerDialog(
                product, batch, kgPerBag, PosCart.ListPriceFor(product, saleType, scope)));
            if (choice == ParchoonChoice.Cancelled) return null;
            if (choice == ParchoonChoice.Loose)
            {
                looseKg = await host.ShowAsync<decimal?>(new KgEntryDialog(product, batch, kgPerBag));
                if (looseKg is null) return null;
            }
        }

        // Kilograms per bag go to the cart only for a loose sale.
        TillStock.Place(cart, product, batch, plan.Sellable, looseKg, looseKg is not null ? loose.KgPerBag : null);
        return (batch.Id, looseKg is not null);
    }
}
