/*
 * Applies a manual Add, Remove or Set to one product's stock within the caller's DbSession. The
 * delta is measured against the visible total: the pooled cache total when the write scope is
 * 'All', and the branch's own total otherwise. A zero delta returns at once without any writes. A
 * positive delta inserts a new batch claimed by the writing branch; a negative one drains the
 * scope's active batches, earliest expiry first. Both paths record an Adjustment movement and
 * recompute the cached total.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// Delta is signed, and both totals are visible totals. CreatedBatchId is set only on the add path,
/// Removed is filled only on the remove path, and Movement is null only for a zero delta.
/// </summary>
public sealed record StockAdjustmentResult(
    decimal Delta,
    decimal PreviousTotal,
    decimal NewTotal,
    long? CreatedBatchId,
    IReadOnlyList<BatchAllocation> Removed,
    RecordedMovement? Movement);

/// <summary>Manual stock adjustment (Add / Remove / Set), run inside one write session.</summary>
public static class StockAdjustments
{
    /// <summary>
    /// DefaultBatchNotes fills the new batch's notes; the Add and Remove texts fill the movement
    /// notes. Each applies only when request.Notes is null.
    /// </summary>
    public const string DefaultBatchNotes = "Manual stock adjustment";
    public const string DefaultAddNotes = "Manual stock adjustment (Add)";
    public const string DefaultRemoveNotes = "Manual stock adjustment (Remove)";

    public static StockAdjustmentResult Adjust(DbSession session, StockAdjustmentRequest request, long userId)
    {
        // This local-clock ISO stamp is shared by every created_at and updated_at written here.
        // The batch-number fallback uses the Unix milliseconds of Clock.Now instead.
        var nowIso = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        long productId = request.ProductId;

        QuavaRix.Data.Branches.BranchScope scope = BranchStock.ForWrite(session);
        // The cache total is kept separately from the visible total because BalanceAfter on the
        // movement is always based on it, even in a branch scope.
        decimal previousTotal = StockCache.Total(session, productId);
        // The visible stock: the pooled total in 'All', the branch's own otherwise.
        decimal visibleTotal = scope.IsAll ? previousTotal : BranchStock.Total(session, productId);

        // Set moves stock to request.Qty. For example, Qty 25 with 40 visible gives -15 and takes
        // the remove path, while Add 5 gives +5.
        decimal delta = request.Type switch
        {
            AdjustType.Add => request.Qty,
            AdjustType.Remove => -request.Qty,
            _ => request.Qty - visibleTotal,
        };
        // A zero delta comes from a Set to the current visible total, or from an Add or Remove of
        // 0. It returns with no movement, so the service records no event.
        if (delta == 0m)
        {
            return new StockAdjustmentResult(0m, visibleTotal, visibleTotal, null, Array.Empty<BatchAllocation>(), null);
        }

        long? createdBatchId = null;
        var removed = new List<BatchAllocation>();
        RecordedMovement movement;

        if (delta > 0m)
        {
            DbRow? product = session.QuerySingleOrDefault(
                "SELECT purchase_price, unit_type FROM products WHERE id = @productId",
                new { productId });
            // Unit cost falls back from the request's price to the product's purchase_price, then
            // to 0. The unit type falls back to "Nos" when no product row is found.
            decimal unitCost = request.PurchasePrice ?? product?.Dec("purchase_price") ?? 0m;
            string unitType = product?.Text("unit_type") ?? "Nos";
            string batchNumber = (request.BatchNumber ?? string.Empty).Trim();
            string packSize = (request.PackSize ?? string.Empty).Trim();
            // A blank or whitespace-only batch number becomes "ADJ-" plus the milliseconds.
            // Quantity and cost are stored as reals, and expiry is stored as a date only.
            createdBatchId = session.Insert(
                """
                INSERT INTO product_batches (product_id, batch_number, expiry_date, quantity, purchase_price, unit_type,
                  pack_size, is_active, notes, created_at, updated_at)
                VALUES (@productId, @batchNumber, @expiry, @q, @cost, @unitType, @pack, 1, @notes, @now, @now)
                """,
                new
                {
                    productId,
                    batchNumber = batchNumber.Length > 0
                        ? batchNumber
                        : $"ADJ-{session.Database.Clock.Now.ToUnixTimeMilliseconds()}",
                    expiry = request.ExpiryDate is { } d ? LegacyDates.ToDateOnly(d) : null,
                    q = delta.ToReal(),
                    cost = unitCost.ToReal(),
                    unitType,
                    pack = packSize.Length > 0 ? packSize : null,
                    notes = request.Notes ?? DefaultBatchNotes,
                    now = nowIso,
                });
            // Claim the new batch for the writing branch and give it a row identity.
            BranchStock.EnsureOwned(session, "product_batches", createdBatchId.Value);
            RowIdentity.For(session, "product_batches", createdBatchId.Value);
            // BalanceAfter adds the delta to the cached total, not to the visible branch total.
            movement = StockMovements.Record(session, new NewStockMovement(
                ProductId: productId,
                BatchId: createdBatchId,
                MovementType: "Adjustment",
                Quantity: delta,
                BalanceAfter: previousTotal + delta,
                ReferenceId: null,
                ReferenceType: "manual_adjustment",
                Notes: request.Notes ?? DefaultAddNotes,
                CreatedBy: userId,
                CreatedAt: nowIso));
        }
        else
        {
            // pull holds the quantity still to be removed and is reduced batch by batch.
            decimal pull = -delta;
            // Pull from the visible branch's batches, earliest expiry first.
            IReadOnlyList<DbRow> batches = session.Query(
                """
                SELECT id, quantity FROM product_batches
                WHERE product_id = @productId AND quantity > 0 AND is_active = 1
                """ + scope.Filter("id") + """

                ORDER BY CASE WHEN expiry_date IS NULL THEN '9999-12-31'
                              ELSE expiry_date END ASC NULLS FIRST, id ASC
                """,
                new { productId });
            long? firstBatchId = null;
            // The query, narrowed by the scope filter, maps a missing expiry to '9999-12-31', so
            // undated batches are drained last; ties go by id.
            foreach (DbRow b in batches)
            {
                if (pull <= 0m)
                {
                    break;
                }
                decimal available = b.Dec("quantity");
                // take is the smaller of pull and available. For example, pull 15 over batches of
                // 10 and 8 takes 10 (leaving 0), then 5 (leaving 3), and ends with pull at 0.
                decimal take = pull < available ? pull : available;
                long batchId = b.Long("id");
                firstBatchId ??= batchId;
                session.Execute(
                    "UPDATE product_batches SET quantity = @q, updated_at = @now WHERE id = @bId",
                    new { q = (available - take).ToReal(), now = nowIso, bId = batchId });
                removed.Add(new BatchAllocation(batchId, take));
                pull -= take;
            }
            // Up to 0.001 of decimal residue is tolerated. The throw happens after the batch
            // updates were already run in this session, and its message prints both quantities
            // with no decimals.
            if (pull > 0.001m)
            {
                throw new DomainException("adjust_exceeds_stock",
                    $"Cannot remove {request.Qty.ToReal().ToStringAsFixed(0)} — only {visibleTotal.ToReal().ToStringAsFixed(0)} in stock.", "qty");
            }
            // The movement names only the first drained batch; the full split is in Removed.
            movement = StockMovements.Record(session, new NewStockMovement(
                ProductId: productId,
                BatchId: firstBatchId,
                MovementType: "Adjustment",
                Quantity: delta,
                BalanceAfter: previousTotal + delta,
                ReferenceId: null,
                ReferenceType: "manual_adjustment",
                Notes: request.Notes ?? DefaultRemoveNotes,
                CreatedBy: userId,
                CreatedAt: nowIso));
        }

        // The cached total is recomputed; in 'All' it is the new visible total.
        decimal cachedTotal = StockCache.Recompute(session, productId, nowIso);
        // In 'All', NewTotal is the recomputed cache total. In a branch scope it is the visible
        // total plus the delta, since the cache pools every branch.
        return new StockAdjustmentResult(
            delta,
            visibleTotal,
            scope.IsAll ? cachedTotal : visibleTotal + delta,
            createdBatchId,
            removed,
            movement);
    }
}
