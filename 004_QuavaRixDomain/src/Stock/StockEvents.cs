/*
 * Publishes a stock adjustment to the outbox as one stock.adjusted event keyed by the movement's
 * UUID, bundling the request, the resulting totals and snapshots of the affected rows.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.Stock;

/// <summary>Stock writers' outbox publication.</summary>
public static class StockEvents
{
    public const string AdjustedEvent = "stock.adjusted";

    public static void Adjusted(DbSession session, StockAdjustmentRequest request, StockAdjustmentResult result, RecordedMovement movement)
    {
        // The created batch is snapshotted only when the adjustment made one; otherwise the
        // payload carries null.
        object? createdBatch = result.CreatedBatchId is { } createdId
            ? RowPayload.Snapshot(session, "product_batches", createdId)
            : null;
        // Call this after the movement is recorded, since the payload reads its rows back through
        // the session.
        Outbox.Append(session, AdjustedEvent, "stock_movement", movement.Uuid, new
        {
            type = request.Type.ToString(),
            qty = request.Qty,
            delta = result.Delta,
            previousTotal = result.PreviousTotal,
            newTotal = result.NewTotal,
            notes = request.Notes,
            product = new { id = request.ProductId, uuid = RowIdentity.For(session, "products", request.ProductId)! },
            createdBatch,
            removed = BatchAllocations.Payload(session, result.Removed),
            movements = StockMovements.Payload(session, movement.Id),
        });
    }
}
