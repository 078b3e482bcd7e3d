using System.Globalization;
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Stock;

/// <summary>Stock threshold and expiry alert logic for the inventory screen.</summary>
public static class StockAlerts
{
    /// <summary>Low-stock threshold from settings, defaulting to 10.</summary>
    public static int LowStockThreshold(IReadOnlyDictionary<string, string> settings) =>
        settings.TryGetValue("low_stock_threshold", out string? raw)
        && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
            ? n
            : 10;

    /// <summary>Expiry-alert lookahead in days, defaulting to 30.</summary>
    public static int ExpiryAlertDays(IReadOnlyDictionary<string, string> settings)
    {
        // Unparsable values fall back to 30; zero or negative values are also replaced by 30, so
        // the lookahead is always positive.
        int days = settings.TryGetValue("expiry_alert_days", out string? raw)
                   && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : 30;
        return days <= 0 ? 30 : days;
    }

    /// <summary>Per-product reorder level: the product's <c>min_quantity</c> (MOQ) when
    /// set, otherwise the global shop threshold (10 when unset).</summary>
    public static decimal ReorderLevel(Product? product, int shopThreshold) =>
        product is not null && product.MinQuantity > 0m
            ? product.MinQuantity
            : (shopThreshold > 0 ? shopThreshold : 10);

    /// <summary>Chip classification: out at zero, low once at/under reorder level.</summary>
    public static StockLevel InventoryChipLevel(decimal quantity, decimal reorderLevel) =>
        quantity <= 0m
            ? StockLevel.Out
            : quantity <= reorderLevel
                ? StockLevel.Low
                : StockLevel.Ok;

    /// <summary>The Expired / Soon tag on a batch card, or null when fine.</summary>
    public static string? BatchExpiryTag(ProductBatch batch, DateTime now, int expiryDays)
    {
        // Expired is checked first, so an expired batch is never tagged "Soon".
        if (batch.IsExpired(DateOnly.FromDateTime(now)))
        {
            return "EXPIRED";
        }
        return batch.IsExpiringSoon(now, expiryDays) ? "Soon" : null;
    }
}
