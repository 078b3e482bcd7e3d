using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>One bag or packet up or down on a till's line, for POS Billing and Wholesale alike.</summary>
internal static class TillStep
{
    public static void StepBy(CartLine snapshot, (long, long?, bool) key, IReadOnlyList<CartLine> items, int direction,
        Action<string?> note, Action<CartLine, int> stepQuantity, Action afterStep)
    {
        // The line's own snapshot may be stale after CommitAll. The current cart line with the
        // same key is used when there is one.
        CartLine current = items.FirstOrDefault(i => (i.ProductId, i.BatchId, i.IsLoose) == key) ?? snapshot;
        // A loose line counts its quantity in bags, so one step is one kilogram expressed in bags.
        // For example, with 50 kg to the bag, a step is 0.02.
        decimal step = current.IsLoose ? ParchoonMath.KgToBags(1, current.LooseKgPerBag!.Value) : 1m;
        // Stepping down never reaches zero or below. Taking a line off goes through RemoveLine,
        // which offers undo.
        if (direction < 0 && current.Quantity - step <= 0)
        {
            note("Use Remove (Ctrl+Delete) to take a line off the bill.");
            return;
        }
        note(null);
        stepQuantity(current, direction);
        afterStep();
    }
}
