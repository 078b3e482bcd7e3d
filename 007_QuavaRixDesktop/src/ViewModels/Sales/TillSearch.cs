using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Catalog;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// Enter in a till's search box, the way POS Billing and Wholesale both take it: the bar code
/// first, then, for typed text, the highlighted search result.
/// </summary>
internal static class TillSearch
{
    public static async Task SubmitAsync(string text, bool scannerBurst, Toasts toasts,
        Func<string, Product?> byBarcode, Action<string> searchError, Func<Product?> highlighted,
        Action clearSearch, Action focusSearch, Func<Product, Task> add)
    {
        if (text.Length == 0) return;

        Product? product;
        try { product = byBarcode(text); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            searchError($"Could not search the products: {ex.Message}");
            return;
        }

        // A scanner burst never falls back to the text search. A code the scanner sent that
        // matches no bar code is reported as not found and wiped, rather than adding whatever
        // happens to be highlighted.
        if (product is null && !scannerBurst) product = highlighted();

        if (product is null)
        {
            toasts.Warning(scannerBurst ? "Product not found" : $"No product matches “{text}”", scannerBurst ? "Scan" : "Search");
            if (scannerBurst) clearSearch();
            focusSearch();
            return;
        }

        clearSearch();
        await add(product);
    }
}
