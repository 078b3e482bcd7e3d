using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Stock;

/// <summary>
/// A bill with goods on it (bill lines) that has no stock history line at all: deleting a
/// party used to remove every stock history line that merely SHARED the party's invoice
/// number, so a retail and a wholesale bill with the same number lost their history
/// together. The goods left, and the stock history can no longer explain where they went.
/// </summary>
public sealed class BillsWithoutStockHistoryCheck : IStockCheck
{
    public string Bug => "N16";
    public string Title => "Bills whose stock history is missing";
    public string Explanation =>
        """Deleting a party permanently used to remove the stock history of another bill that shared its number inside QuavaRix (one retail, one wholesale). These bills have goods on them but no stock history line, so the stock history cannot explain where those goods went. Party delete now removes only the deleted party's own bills' history.""";

    public IReadOnlyList<StockFinding> Find(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var list = new List<StockFinding>();
        (string Table, string Items, string FkColumn, string Reference, string Book)[] kinds =
        [
            ("sales", "sale_items", "sale_id", "sale", "Retail"),
            ("wholesale_sales", "wholesale_sale_items", "wholesale_sale_id", "wholesale_sale", "Wholesale")
        ];
        // Retail and wholesale bills are checked separately, because history lines are matched by
        // reference type as well as id.
        foreach ((string table, string items, string fk, string reference, string book) in kinds)
            list.AddRange(session.Query(
                    $"""
                     SELECT b.id, b.invoice_number, b.sale_date FROM {table} b
                     WHERE COALESCE(b.status, 'Completed') <> 'Deleted'
                       AND EXISTS (SELECT 1 FROM {items} i WHERE i.{fk} = b.id)
                       AND b.id NOT IN (SELECT m.reference_id FROM stock_movements m
                                        WHERE m.reference_type = @reference AND m.reference_id IS NOT NULL)
                     ORDER BY b.id
                     """,
                    new { reference })
                .Select(r => new StockFinding(table, r.Long("id"), r.Text("invoice_number") ?? string.Empty,
                    $"{book} bill of {r.Text("sale_date")?[..Math.Min(10, r.Text("sale_date")!.Length)]} has no stock history line.")));
        return list;
    }
}
