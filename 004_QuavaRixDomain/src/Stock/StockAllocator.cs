/*
 * Takes sold quantity out of a product's batches, earliest expiry first, and puts quantities back
 * into recorded batches. Each path ends with StockCache.Recompute, so the returned total reflects
 * the batch rows just written. Deduct returns the per-batch allocations it made, and the Restore
 * overloads consume such allocations by sending each one through AddToActiveBatch. Every query
 * that selects batch rows appends the BranchStock write filter, so a batch outside the session's
 * branch scope is neither drawn from nor restored to.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Stock;

/// <summary>FEFO stock allocation and restoration. Zero-quantity, deactivated and past-expiry
/// rows (bar the preferred batch) are invisible to the allocation query.</summary>
public static class StockAllocator
{
    public static Deduction Deduct(DbSession session, long productId, string productName, decimal quantity, long? preferredBatchId = null, string? now = null)
    {
        // Both values come from the database clock: now stamps updated_at and the cache recompute,
        // while today bounds the expiry test.
        now ??= LegacyDates.ToIso(session.Database.Clock.LocalNow);
        var today = LegacyDates.ToDateOnly(session.Database.Clock.LocalNow);
        // -1 is used when no batch is preferred, so the id = @preferred clauses always have a
        // concrete value to compare.
        var preferred = preferredBatchId ?? -1;
        var stockScope = Branches.BranchStock.WriteFilter(session, "id");
        // Rows come back as the preferred batch first, even when it is past expiry, then the
        // earliest expiry, with undated batches sorted as if they expire last, then id as a
        // tiebreaker. A batch expiring today is excluded, because the test is strictly later than
        // today.
        var rows = session.Query(
            "SELECT id, batch_number, quantity FROM product_batches\n" +
            "WHERE product_id = @productId AND quantity > 0 AND is_active = 1" + stockScope + "\n" +
            "  AND (id = @preferred OR expiry_date IS NULL OR date(expiry_date) > date(@today))\n" +
            "ORDER BY\n" +
            "  CASE WHEN id = @preferred THEN 0 ELSE 1 END NULLS FIRST,\n" +
            "  CASE WHEN expiry_date IS NULL THEN '9999-12-31'\n" +
            "       ELSE expiry_date END ASC NULLS FIRST,\n" +
            "  id ASC", new { productId, preferred, today });

        var remaining = quantity;
        long? primary = null;
        string? primaryBatchNumber = null;
        var deducted = new List<BatchAllocation>();

        // Drains rows in order. For example, asking for 5 from A=3 then B=4 takes 3 from A
        // (leaving 0) and 2 from B (leaving 2), and A becomes the primary batch.
        foreach (var row in rows)
        {
            if (remaining <= 0) break;
            var qty = row.Dec("quantity");
            var take = remaining < qty ? remaining : qty;
            var id = row.Long("id");
            // The first batch touched is reported as the primary batch, along with its label.
            primary ??= id;
            primaryBatchNumber ??= row.Text("batch_number");
            deducted.Add(new BatchAllocation(id, take));

            session.Execute("UPDATE product_batches SET quantity = @q, updated_at = @now WHERE id = @bId",
                new { q = Dec.ToReal(qty - take), now, bId = id });

            remaining -= take;
        }

        // A leftover above 0.001 is a shortfall. The error code tells whether only expired stock
        // remains, so the caller can show why. The loop's updates are not undone here.
        if (remaining > 0.001m)
        {
            var expired = Dec.FromDbOrZero(session.Scalar(
                "SELECT COALESCE(SUM(quantity), 0) AS q FROM product_batches\n" +
                "WHERE product_id = @productId AND quantity > 0 AND is_active = 1" + stockScope + "\n" +
                "  AND expiry_date IS NOT NULL AND date(expiry_date) <= date(@today)", new { productId, today }));
            throw expired > 0
                ? new DomainException("only_expired_stock",
                    productName + ": only expired stock is left (" + DartText.ToStringAsFixed(Dec.ToReal(expired), 0) + "). Expired goods cannot be sold.")
                : new DomainException("insufficient_stock", "Insufficient stock for " + productName);
        }

        var total = StockCache.Recompute(session, productId, now);
        return new Deduction(primary, primaryBatchNumber, deducted, total);
    }

    /// <summary>
    /// This overload does no completeness check, and an empty list only recomputes the total.
    /// </summary>
    public static Restoration Restore(DbSession session, long productId, IEnumerable<BatchAllocation> allocations, string? now = null)
    {
        now ??= LegacyDates.ToIso(session.Database.Clock.LocalNow);
        var restored = 0m;
        foreach (var a in allocations)
        {
            // An allocation whose batch is inactive or out of scope is skipped silently and left
            // out of the restored sum.
            if (AddToActiveBatch(session, a.BatchId, a.Qty, now))
                restored += a.Qty;
        }
        var total = StockCache.Recompute(session, productId, now);
        return new Restoration(restored, total);
    }

    /// <summary>Provenance-carrying reversal (void sale/return). Restores the exact recorded
    /// batches; throws <c>stock_restore_no_batch</c> when no allocations are recorded (never
    /// creates a fake batch) and <c>stock_restore_shortfall</c> when less than the requested
    /// quantity could be restored.</summary>
    public static Restoration Restore(
        DbSession session, long productId, IReadOnlyList<BatchAllocation> allocations,
        decimal quantity, string noBatchMessage, string shortfallMessage, string? now = null)
    {
        if (allocations.Count == 0)
            throw new DomainException("stock_restore_no_batch", noBatchMessage);
        now ??= LegacyDates.ToIso(session.Database.Clock.LocalNow);
        var restored = 0m;
        foreach (var a in allocations)
        {
            if (AddToActiveBatch(session, a.BatchId, a.Qty, now))
                restored += a.Qty;
        }
        // Uses the same 0.001 tolerance as Deduct. For example, quantity 5 with allocations of 3
        // and 2, where the batch for 2 is inactive, gives 3.001 < 5, so this throws after the 3
        // was already written back.
        if (restored + 0.001m < quantity)
            throw new DomainException("stock_restore_shortfall", shortfallMessage);
        var total = StockCache.Recompute(session, productId, now);
        return new Restoration(restored, total);
    }

    // Returns whether a row was actually updated (false when the batch is inactive or outside
    // the branch scope).
    public static bool AddToActiveBatch(DbSession session, long batchId, decimal delta, string now)
    {
        // The UPDATE repeats is_active but not the branch filter, so the scope check rests on this
        // SELECT.
        var r = session.QuerySingleOrDefault(
            "SELECT quantity FROM product_batches WHERE id = @batchId AND is_active = 1" + Branches.BranchStock.WriteFilter(session, "id"), new { batchId });
        if (r is null) return false;
        session.Execute("UPDATE product_batches SET quantity = @q, updated_at = @now WHERE id = @batchId AND is_active = 1",
            new { q = Dec.ToReal(r.Dec("quantity") + delta), now, batchId });
        return true;
    }

    /// <summary>
    /// Applies the same delta to every active, in-scope batch sharing the label and returns how
    /// many rows it touched. A result of 0 means none matched and nothing changed.
    /// </summary>
    public static int AddToActiveBatchesByLabel(DbSession session, long productId, string batchNumber, decimal delta, string now)
    {
        var batches = session.Query(
            "SELECT id, quantity FROM product_batches WHERE product_id = @productId AND batch_number = @batchNumber AND is_active = 1" + Branches.BranchStock.WriteFilter(session, "id") + " ORDER BY id",
            new { productId, batchNumber });
        foreach (var b in batches)
            session.Execute("UPDATE product_batches SET quantity = @q, updated_at = @now WHERE id = @id",
                new { q = Dec.ToReal(b.Dec("quantity") + delta), now, id = b.Long("id") });
        return batches.Count;
    }
}
