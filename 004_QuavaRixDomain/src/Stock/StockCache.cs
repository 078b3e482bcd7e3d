/*
 * Reads a product's stock as the sum of quantity over its active batches, which is zero when there
 * are none, and can write that sum back onto the product row.
 */
namespace QuavaRix.Domain.Stock;

using QuavaRix.Data;

public static class StockCache
{
    public static decimal Total(DbSession session, long productId) =>
        Core.Dec.FromDbOrZero(session.Scalar(
            "SELECT COALESCE(SUM(quantity),0) as t FROM product_batches WHERE product_id = @productId AND is_active = 1",
            new { productId }));

    /// <summary>
    /// Stamps updated_at with the given now and returns the same total it stored.
    /// </summary>
    public static decimal Recompute(DbSession session, long productId, string now)
    {
        decimal total = Total(session, productId);
        session.Execute(
            "UPDATE products SET quantity = @q, updated_at = @now WHERE id = @productId",
            new { q = Core.Dec.ToReal(total), now, productId });
        return total;
    }
}
