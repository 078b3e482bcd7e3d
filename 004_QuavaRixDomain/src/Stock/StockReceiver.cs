/*
 * Books one purchase line into batch stock, then refreshes the product row and logs the movement.
 * Receive looks for an active batch with the same product, batch number and expiry, within the
 * branch write filter. If it finds one, it adds the quantity and re-averages the price. Otherwise
 * it inserts a new batch and ensures the branch owns it. Only after the batch write does it total
 * the active batches, so the new total includes this line. That total goes to the product row and
 * into the movement as its balance.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Stock;

using Branches = QuavaRix.Domain.Branches.BranchStock;

public sealed record ReceiptLine(
    long ProductId,
    string? BatchNumber,
    DateOnly? ExpiryDate,
    decimal Quantity,
    decimal LandedPrice,
    string UnitType,
    string? PackSize);

public sealed record Receipt(long BatchId, string BatchNumber, bool Merged, decimal NewTotal, RecordedMovement Movement);

public static class StockReceiver
{
    /// <summary>
    /// Used when a line has a null or empty batch number, so unnumbered receipts with the same
    /// expiry merge into one batch.
    /// </summary>
    public const string DefaultBatchNumber = "BATCH-001";

    public static Receipt Receive(
        DbSession session,
        ReceiptLine line,
        long? supplierId,
        long purchaseId,
        long userId,
        bool advanceBookingDelivered = false,
        string? now = null)
    {
        // Without a caller-supplied now, the database clock's local time is used, and that one
        // value stamps every row this call writes.
        now ??= LegacyDates.ToIso(session.Database.Clock.LocalNow);
        string batchNo = string.IsNullOrEmpty(line.BatchNumber) ? DefaultBatchNumber : line.BatchNumber;
        // Store expiry as a date-only string ("YYYY-MM-DD") so it compares as text.
        string? expiryKey = line.ExpiryDate.HasValue ? LegacyDates.ToDateOnly(line.ExpiryDate.Value) : null;

        // The expiry condition treats two null expiries as equal, which a plain = comparison would
        // not.
        DbRow? existing = session.QuerySingleOrDefault(
            """
            SELECT id, quantity, purchase_price FROM product_batches
            WHERE product_id = @ProductId AND batch_number = @batchNo AND is_active = 1
            """ + Branches.WriteFilter(session, "id") + """

              AND (expiry_date = @expiryKey OR (expiry_date IS NULL AND @expiryKey IS NULL))
            ORDER BY id
            """,
            new { line.ProductId, batchNo, expiryKey });

        long batchId;
        if (existing is not null)
        {
            decimal oldQty = existing.Dec("quantity");
            decimal oldPrice = existing.Dec("purchase_price");
            decimal newQty = oldQty + line.Quantity;
            // Weighted average cost: 10 at 100 plus 5 at 130 gives (1000 + 650) / 15 = 110. A
            // non-positive new quantity falls back to the landed price instead of dividing.
            decimal avgPrice = newQty > 0
                ? (oldQty * oldPrice + line.Quantity * line.LandedPrice) / newQty
                : line.LandedPrice;
            batchId = existing.Long("id");
            // A null PackSize leaves the batch's stored pack size unchanged.
            session.Execute(
                line.PackSize == null
                    ? "UPDATE product_batches SET quantity = @q, purchase_price = @price, unit_type = @UnitType, updated_at = @now WHERE id = @batchId"
                    : "UPDATE product_batches SET quantity = @q, purchase_price = @price, unit_type = @UnitType, pack_size = @PackSize, updated_at = @now WHERE id = @batchId",
                new { q = Dec.ToReal(newQty), price = Dec.ToReal(avgPrice), line.UnitType, line.PackSize, now, batchId });
        }
        else
        {
            batchId = session.Insert(
                """
                INSERT INTO product_batches (product_id, batch_number, expiry_date, quantity, purchase_price, unit_type,
                  pack_size, supplier_id, purchase_id, is_active, created_at, updated_at)
                VALUES (@ProductId, @batchNo, @expiryKey, @q, @price, @UnitType, @PackSize, @supplierId, @purchaseId, 1, @now, @now)
                """,
                new
                {
                    line.ProductId,
                    batchNo,
                    expiryKey,
                    q = Dec.ToReal(line.Quantity),
                    price = Dec.ToReal(line.LandedPrice),
                    line.UnitType,
                    line.PackSize,
                    supplierId,
                    purchaseId,
                    now,
                });
            Branches.EnsureOwned(session, "product_batches", batchId);
            RowIdentity.For(session, "product_batches", batchId);
        }

        decimal newTotal = StockCache.Total(session, line.ProductId);
        // The product's purchase price takes this line's landed price, not the batch average. Its
        // expiry is overwritten only when the line has one.
        session.Execute(
            expiryKey is null
                ? "UPDATE products SET quantity = @q, purchase_price = @price, updated_at = @now WHERE id = @ProductId"
                : "UPDATE products SET quantity = @q, purchase_price = @price, expiry_date = @expiryKey, updated_at = @now WHERE id = @ProductId",
            new { q = Dec.ToReal(newTotal), price = Dec.ToReal(line.LandedPrice), expiryKey, now, line.ProductId });

        RecordedMovement movement = StockMovements.Record(session, new NewStockMovement(
            line.ProductId,
            batchId,
            "Purchase",
            line.Quantity,
            newTotal,
            purchaseId,
            "purchase",
            advanceBookingDelivered ? $"Batch: {batchNo} (Advance Booking Delivered)" : $"Batch: {batchNo}",
            userId,
            now));

        // Merged is true when an existing batch absorbed the line.
        return new Receipt(batchId, batchNo, existing is not null, newTotal, movement);
    }
}
