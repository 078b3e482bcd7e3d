using System.Collections.ObjectModel;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>Keeps a till's line rows in step with its cart, for POS Billing and Wholesale alike.</summary>
internal static class TillRows
{
    /// <summary>
    /// Re-reads every row off the cart, keeping the row objects of lines still on it so a box
    /// being edited and the selection survive.
    /// </summary>
    public static void Sync<TRow>(ObservableCollection<TRow> lines, IReadOnlyList<CartLine> cart,
        Func<TRow, (long, long?, bool)> key, Action<TRow, CartLine> load, Func<CartLine, TRow> make)
    {
        Func<CartLine, (long, long?, bool)> keyOf = l => (l.ProductId, l.BatchId, l.IsLoose);
        // The key is (product, batch, loose). A batch-less line or a loose line of the same
        // product makes a different key.
        if (lines.Select(key).ToList().SequenceEqual(cart.Select(keyOf)))
        {
            for (int i = 0; i < cart.Count; i++) load(lines[i], cart[i]);
            return;
        }

        // Duplicate keys fold to the first row. A second line with the same key then gets a
        // new row, because Remove hands out each kept row only once.
        Dictionary<(long, long?, bool), TRow> old = lines.GroupBy(key).ToDictionary(g => g.Key, g => g.First());
        List<TRow> rows = cart.Select(line =>
        {
            if (old.Remove(keyOf(line), out TRow? kept))
            {
                load(kept, line);
                return kept;
            }
            return make(line);
        }).ToList();
        lines.Clear();
        foreach (TRow line in rows) lines.Add(line);
    }
}
