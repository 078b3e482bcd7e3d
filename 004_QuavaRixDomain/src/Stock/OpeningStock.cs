using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Branches;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// Opening stock: it enters as a new batch row and its own movement,
/// written directly.
/// </summary>
public static class OpeningStock
{
    /// <summary>The batch number an unlabelled opening line books under.</summary>
    public const string DefaultBatchNumber = "OPENING";

    /// <summary>Trimmed, or the marker where it is empty.</summary>
    public static string BatchNumber(string? typed)
    {
        // Whitespace alone counts as empty, so "  " books under OPENING.
        var t = (typed ?? "").Trim();
        return t.Length == 0 ? DefaultBatchNumber : t;
    }

    /// <summary>
    /// Books one opening line: a batch holding <paramref name="quantity"/>,
    /// the recomputed stock cache, and one movement naming the product and
    /// the batch.
    /// </summary>
    /// <remarks>
    /// Null where quantity is not above zero. The batch number is trimmed,
    /// the marker where empty, and reads on the movement's note too. The
    /// pack size forms from the bag weight where it is above zero.
    /// </remarks>
    public static (long BatchId, RecordedMovement Movement)? Record(
        DbSession session, long productId, decimal quantity, decimal purchasePrice,
        string unitType, decimal bagWeightKg, string? batchNumber,
        DateOnly? expiry, long? userId, string now, string movementType = "Opening Stock")
    {
        // Zero or negative quantity writes nothing: no batch, no cache change, no movement.
        if (quantity <= 0) return null;
        var number = BatchNumber(batchNumber);
        var batchId = session.Insert(
            @"INSERT INTO product_batches (product_id, batch_number, expiry_date, quantity, purchase_price, unit_type, pack_size,
  is_active, created_at, updated_at)
VALUES (@productId, @label, @expiryKey, @q, @price, @unitType, @packSize, 1, @now, @now)",
            new
            {
                productId, label = number,
                expiryKey = expiry is { } d ? LegacyDates.ToDateOnly(d) : null,
                q = Dec.ToReal(quantity), price = Dec.ToReal(purchasePrice),
                unitType, packSize = bagWeightKg > 0 ? PackSize(bagWeightKg) : null, now,
            });
        // Ownership is claimed before the stock cache is recomputed, so the recompute already
        // counts the new batch.
        BranchStock.EnsureOwned(session, "product_batches", batchId);
        // The result is discarded; the call is made for the row identity it ensures.
        RowIdentity.For(session, "product_batches", batchId);
        // The movement records the recomputed total after this batch, not just the quantity added.
        var newQty = StockCache.Recompute(session, productId, now);
        var moved = StockMovements.Record(session, new NewStockMovement(productId, batchId, movementType,
            quantity, newQty, productId, "opening_stock",
            "Batch: " + number, userId, now));
        return (batchId, moved);
    }

    /// <summary>
    /// The pack-size label the opening form types: whole kilograms as written,
    /// fractional weights as their general number, then a space and the unit.
    /// </summary>
    public static string PackSize(decimal bagWeightKg)
    {
        var v = Dec.ToReal(bagWeightKg);
        // The whole-number test runs on the double, so 25 shows as "25 Kg" and 12.5 as "12.5 Kg".
        return v % 1 == 0 ? $"{(long)v} Kg" : DartText.ToDartString(v) + " Kg";
    }
}
