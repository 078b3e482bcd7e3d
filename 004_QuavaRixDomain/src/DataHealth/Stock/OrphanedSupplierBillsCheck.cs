using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Stock;

/// <summary>
/// Deleting a supplier used to remove the partner and leave every wholesale bill sold to
/// that supplier behind with no owner: the bills kept counting in sale totals and their
/// goods stayed out of stock, yet the supplier could no longer be picked to clear them.
/// Each name shown is the one the bill carried at the time.
/// </summary>
public sealed class OrphanedSupplierBillsCheck : IStockCheck
{
    public string Bug => "D8";
    public string Title => "Wholesale bills sold to a supplier that was deleted";
    public string Explanation =>
        "Deleting a supplier permanently used to leave the wholesale bills sold to that supplier behind, with no owner. They still count in sales and their goods stay out of stock. A supplier's bills are now deleted with it.";

    public IReadOnlyList<StockFinding> Find(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return
        [
            .. session.Query(
                    """
                    SELECT w.id, w.invoice_number, w.shop_id, w.shop_name, w.total, w.status FROM wholesale_sales w
                    WHERE w.party_type = 'supplier' AND NOT EXISTS (SELECT 1 FROM suppliers s WHERE s.id = w.shop_id)
                    ORDER BY w.id
                    """)
                .Select(r => new StockFinding("wholesale_sales", r.Long("id"), r.Text("invoice_number") ?? string.Empty,
                    $"Sold to supplier {r.Text("shop_name") ?? "#" + r.Long("shop_id")} (deleted); total Rs {ImportClearedRatesCheck.Amount(r.Dec("total"))}, {r.Text("status") ?? "Completed"}."))
        ];
    }
}
