using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Branches;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// Total stock value: <c>SUM(quantity × purchase_price)</c> over stock
/// carrying a positive quantity with an active parent product.
/// </summary>
public static class StockValuation
{
    /// <summary>
    /// COALESCE and FromDbOrZero make an empty or fully filtered set total zero, not null.
    /// </summary>
    public static decimal Total(DbSession session) =>
        Dec.FromDbOrZero(session.Scalar(
             """
             SELECT COALESCE(SUM(pb.quantity * pb.purchase_price), 0) as total
             FROM product_batches pb
             JOIN products p ON pb.product_id = p.id
             WHERE pb.is_active = 1 AND pb.quantity > 0 AND p.is_active = 1
             """ + BranchStock.Filter(session, "pb.id")));
}
