namespace QuavaRix.Domain.DataHealth.Stock;

using QuavaRix.Data;

/// <summary>
/// D12 — a bill paid <b>more than</b> its total, whose extra money is nowhere on the
/// supplier khata.
///
/// <para>A purchase is reported when its paid amount exceeds its total and the
/// payments booked on the khata for that purchase fall short of the paid amount.</para>
///
/// <para>Differences of a thousandth of a rupee or less are skipped as rounding.</para>
/// </summary>
public sealed class OverpaidPurchaseExcessCheck : IStockCheck
{
    public string Bug => "D12";

    public string Title => "Overpaid purchases whose extra money is missing from the supplier khata";

    public string Explanation =>
        "A purchase paid with more than its total used to put only the total on the "
        + "supplier khata. The extra money is the shop's advance with the supplier, but "
        + "the khata does not show it, although the bank or wallet account does. "
        + "Purchases now keep the extra on the khata as an advance.";

    public IReadOnlyList<StockFinding> Find(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The subquery negates the summed Payment entries, so khata payments appear to be stored
        // as negative amounts; with no such entries COALESCE gives 0 and the whole paid amount
        // counts as missing.
        return session
            .Query(
                @"SELECT p.id, p.invoice_number, p.total, p.paid_amount, s.company_name,
  (SELECT COALESCE(-SUM(l.amount), 0) FROM ledgers l
   WHERE l.reference_type = 'purchase' AND l.reference_id = p.id AND l.transaction_type = 'Payment') AS on_khata
FROM purchases p LEFT JOIN suppliers s ON s.id = p.supplier_id
WHERE p.paid_amount > p.total + 0.001
ORDER BY p.id")
            .Where(r => r.Dec("paid_amount") - r.Dec("on_khata") > 0.001m)
            .Select(r => new StockFinding(
                "purchases",
                r.Long("id"),
                r.Text("invoice_number") ?? string.Empty,
                $"{r.Text("company_name") ?? "Supplier"}: total Rs {ImportClearedRatesCheck.Amount(r.Dec("total"))}, paid Rs {ImportClearedRatesCheck.Amount(r.Dec("paid_amount"))}, "
                + $"khata shows Rs {ImportClearedRatesCheck.Amount(r.Dec("on_khata"))} paid; Rs {ImportClearedRatesCheck.Amount(r.Dec("paid_amount") - r.Dec("on_khata"))} missing."))
            .ToList();
    }
}
