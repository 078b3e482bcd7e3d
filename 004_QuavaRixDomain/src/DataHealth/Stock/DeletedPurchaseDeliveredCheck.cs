using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Stock;

/// <summary>
/// A purchase that had been deleted could still be confirmed as delivered: the bill ended
/// up showing Completed again, and the delivery put its goods into stock. A deleted
/// purchase can no longer be delivered.
/// </summary>
public sealed class DeletedPurchaseDeliveredCheck : IStockCheck
{
    public string Bug => "N10";
    public string Title => "Deleted purchases that were received into stock afterwards";
    public string Explanation =>
        "A purchase that had been deleted could still be confirmed as delivered. It came back as Completed and its goods went into stock, so stock appeared from a cancelled order. A deleted purchase can no longer be delivered.";

    public IReadOnlyList<StockFinding> Find(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A purchase that is Completed now but has a deletion in its ledger or stock history was
        // deleted and then delivered.
        return [.. session.Query(
                """
                SELECT p.id, p.invoice_number, p.total, s.company_name FROM purchases p LEFT JOIN suppliers s ON s.id = p.supplier_id
                WHERE p.status = 'Completed'
                  AND (EXISTS (SELECT 1 FROM ledgers l WHERE l.reference_type = @purchase AND l.reference_id = p.id AND l.transaction_type = @deleted)
                    OR EXISTS (SELECT 1 FROM stock_movements m WHERE m.reference_type = @purchase AND m.reference_id = p.id AND m.movement_type = @deletedMove))
                ORDER BY p.id
                """,
                new { purchase = "purchase", deleted = "Purchase Deleted", deletedMove = "Purchase Deleted" })
            .Select(r => new StockFinding("purchases", r.Long("id"), r.Text("invoice_number") ?? string.Empty,
                $"{r.Text("company_name") ?? "Supplier"}: deleted, then received (Completed again); total Rs {ImportClearedRatesCheck.Amount(r.Dec("total"))}."))];
    }
}
