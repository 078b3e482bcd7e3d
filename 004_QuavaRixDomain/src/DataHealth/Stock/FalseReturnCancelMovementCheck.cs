using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Stock;

/// <summary>
/// Cancelling a purchase return used to write a "returned to stock" history line even when
/// the return's batch no longer existed (or was switched off with no active batch of the
/// same label), although nothing was put back. The history then does not explain the
/// stock count. Each line listed here is such a cancel that probably added nothing.
/// </summary>
public sealed class FalseReturnCancelMovementCheck : IStockCheck
{
    public string Bug => "D30";
    public string Title => "Stock history lines of cancelled purchase returns that probably put nothing back";
    public string Explanation =>
        "Cancelling a purchase return whose batch no longer existed used to write a stock history line saying the goods came back, although nothing was added to stock. The stock history then does not explain the stock count. Such a cancel now writes no line.";

    public IReadOnlyList<StockFinding> Find(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The history line refers to a batch that is gone, or that is switched off while no active
        // batch of the same label exists for the product.
        return [.. session.Query(
                """
                SELECT m.id, m.quantity, m.notes, m.created_at, p.name, b.batch_number, b.is_active
                FROM stock_movements m
                LEFT JOIN products p ON p.id = m.product_id
                LEFT JOIN product_batches b ON b.id = m.batch_id
                WHERE m.movement_type = @type AND m.batch_id IS NOT NULL
                  AND (b.id IS NULL OR (b.is_active = 0 AND NOT EXISTS (
                        SELECT 1 FROM product_batches o
                        WHERE o.product_id = m.product_id AND o.batch_number = b.batch_number AND o.is_active = 1)))
                ORDER BY m.id
                """,
                new { type = "Purchase Return Cancelled" })
            .Select(r =>
            {
                // A NULL batch label comes from the LEFT JOIN finding no batch row, which means
                // the batch no longer exists.
                string why = r.IsNull("batch_number") ? "its batch no longer exists" : $"batch {r.Text("batch_number")} is switched off";
                return new StockFinding("stock_movements", r.Long("id"), r.Text("notes") ?? string.Empty,
                    $"{r.Text("name") ?? "A product"} +{ImportClearedRatesCheck.Amount(r.Dec("quantity"))} on {DateText(r.Text("created_at"))}: {why}, so probably nothing went back.");
            })];
    }

    /// <summary>
    /// ISO text is cut to its date part, "2024-05-01T10:00" to "2024-05-01"; shorter text stays
    /// whole and NULL becomes empty.
    /// </summary>
    private static string DateText(string? iso) => iso is { Length: >= 10 } ? iso[..10] : iso ?? string.Empty;
}
