/*
 * Writes stock movement rows and reads them back as payloads. Record inserts the movement with
 * quantity and balance converted to real, and returns the new id together with the row identity
 * looked up for it. Payload takes a row snapshot and adds the product's identity. It also adds the
 * batch's identity when the batch still exists.
 */
using System.Collections.Generic;

namespace QuavaRix.Domain.Stock;

using QuavaRix.Data;

public static class StockMovements
{
    public static RecordedMovement Record(DbSession session, NewStockMovement m)
    {
        long id = session.Insert(
            """
            INSERT INTO stock_movements (product_id, batch_id, movement_type, quantity, balance_after, reference_id,
              reference_type, notes, created_by, created_at)
            VALUES (@ProductId, @BatchId, @MovementType, @quantity, @balanceAfter, @ReferenceId,
              @ReferenceType, @Notes, @CreatedBy, @CreatedAt)
            """,
            new
            {
                m.ProductId,
                m.BatchId,
                m.MovementType,
                quantity = Core.Dec.ToReal(m.Quantity),
                balanceAfter = Core.Dec.ToReal(m.BalanceAfter),
                m.ReferenceId,
                m.ReferenceType,
                m.Notes,
                m.CreatedBy,
                m.CreatedAt,
            });
        return new RecordedMovement(id, RowIdentity.For(session, "stock_movements", id));
    }

    public static Dictionary<string, object?> Payload(DbSession session, long movementId)
    {
        // A missing movement throws rather than returning an empty payload.
        Dictionary<string, object?> payload = RowPayload.Snapshot(session, "stock_movements", movementId)
            ?? throw new InvalidOperationException($"Stock movement {movementId} not found.");

        payload["product_uuid"] = RowIdentity.For(session, "products", (long)payload["product_id"]!);
        // batch_uuid is null when batch_id is not a long or when that batch row no longer exists,
        // so a deleted batch never gets an identity lookup.
        payload["batch_uuid"] = payload["batch_id"] is long batchId && BatchExists(session, batchId)
            ? RowIdentity.For(session, "product_batches", batchId)
            : null;
        return payload;
    }

    internal static bool BatchExists(DbSession session, long batchId) =>
        session.Scalar("SELECT 1 FROM product_batches WHERE id = @batchId", new { batchId }) is not null;
}
