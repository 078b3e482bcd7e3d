using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Stock;

/// <summary>
/// Purchase goods delivered from an advance booking updated the stock but never recorded
/// the batch on the bill's own line, so a return of those goods finds the batch by its
/// label only. Every completed line that records no batch is listed, with the label a
/// return will look for.
/// </summary>
public sealed class DeliveredLinesWithoutBatchCheck : IStockCheck
{
    public string Bug => "D13a";
    public string Title => "Received purchase lines that do not record their batch";
    public string Explanation =>
        "When an advance-booking purchase was confirmed as delivered, its lines did not record the stock batch they went into. A return against such a line finds the batch by its label, and can take stock from the wrong batch when labels repeat. Delivered lines now record their batch.";

    public IReadOnlyList<StockFinding> Find(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return [.. session.Query(
                """
                SELECT pi.id, pi.quantity, pi.batch_number, p.invoice_number, pr.name FROM purchase_items pi
                JOIN purchases p ON p.id = pi.purchase_id
                LEFT JOIN products pr ON pr.id = pi.product_id
                WHERE p.status = 'Completed' AND pi.batch_id IS NULL AND pi.quantity > 0
                ORDER BY pi.id
                """)
            .Select(r =>
            {
                // An empty batch label is shown as BATCH-001, the label this message says a return
                // will look for.
                string batch = string.IsNullOrEmpty(r.Text("batch_number")) ? "BATCH-001" : r.Text("batch_number")!;
                return new StockFinding("purchase_items", r.Long("id"), r.Text("invoice_number") ?? string.Empty,
                    $"{r.Text("name") ?? "A product"} × {ImportClearedRatesCheck.Amount(r.Dec("quantity"))}: no batch recorded; returns find it by the label {batch}.");
            })];
    }
}
