/*
 * Finds retail bills, other than deleted ones, that were paid more than they cost and whose kept
 * advance never reached the customer's khata. Per-bill adjustment totals are loaded first and
 * added to each bill's total to get its balance. Sale.AdvanceKept then derives the extra from that
 * balance and the payment, and SaleRepository.AdvanceReachedKhata drops bills whose advance was
 * posted. Each remaining bill becomes a customer finding carrying the negated advance.
 */
namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;
using QuavaRix.Domain.Sales;

/// <summary>
/// A bill paid more than it costs, with the extra kept as an advance instead of
/// reaching the customer's khata.
/// </summary>
public sealed class OverpaidAdvanceLost : IKhataCheck
{
    /// <inheritdoc />
    public string Id => "D1";

    /// <inheritdoc />
    public string Title => "Advances kept on overpaid bills that never reached the khata";

    /// <inheritdoc />
    public string Explanation =>
        "Before the fix, when a customer paid more than the bill and the cashier chose " +
        "\"Keep as advance\", the extra was not added to his khata, although his statement " +
        "shows the full payment. These bills are listed with the amount the customer is " +
        "owed; correct them with an adjusting entry.";

    /// <inheritdoc />
    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var findings = new List<KhataFinding>();

        // The extra is the bill's payment less what the customer is left owing
        // once his adjustments are applied.
        var adjustedBy = AdjustedBy(session);

        // The 0.009 margin skips overpayments that are only rounding noise. This test uses the raw
        // total, so a bill that passes here can still yield no advance once its adjustments are
        // added.
        var rows = session.Query(
            """
            SELECT s.id AS id, s.invoice_number AS invoice_number, s.customer_id AS customer_id, c.name AS name,
                   s.total AS total, s.paid_amount AS paid
            FROM sales s JOIN customers c ON c.id = s.customer_id
            WHERE s.paid_amount - s.total > 0.009 AND s.status != 'Deleted'
            ORDER BY s.id
            """);

        foreach (var row in rows)
        {
            var customerId = row.Long("customer_id");
            // A bill with no adjustment rows gets 0, so its balance is just its total.
            var adjusted = adjustedBy.GetValueOrDefault(row.Long("id"));
            // For example, a total of 1,000 with adjustments moving +200 gives a balance of 1,200.
            var balance = row.Dec("total") + adjusted;
            var advance = Sale.AdvanceKept(balance, row.Dec("paid"));
            if (advance <= 0m)
            {
                continue;
            }

            // A bill is reported only if the repository finds no trace of its advance on the
            // customer's khata.
            if (SaleRepository.AdvanceReachedKhata(session, customerId, row.Long("id")))
            {
                continue;
            }

            // The amount is negated so it reads as what the customer is owed.
            findings.Add(new KhataFinding(
                "customer", customerId, row.Text("name"), row.Text("invoice_number") ?? string.Empty,
                $"Bill {row.Text("invoice_number")} was paid {KhataCheckText.Money(row.Dec("paid"))} for " +
                $"{KhataCheckText.Money(balance)}{(adjusted == 0m ? string.Empty : " after its bill adjustments")}; " +
                $"the {KhataCheckText.Money(advance)} extra kept as advance is not on the khata.",
                -advance));
        }

        return KhataCheckText.Result(this, findings);
    }

    /// <summary>Balance moved per retail bill by its adjustments.</summary>
    private static Dictionary<long, decimal> AdjustedBy(DbSession session)
    {
        // Without the table, the map is empty and every bill is judged on its raw total.
        if (!session.TableExists("v2_bill_adjustments"))
        {
            return [];
        }

        var hasExplicit = session.Columns("v2_bill_adjustments")
            .Any(static c => string.Equals(c.Name, "bill_balance_change", StringComparison.OrdinalIgnoreCase));

        // Without a stored change, a positive khata adjustment counts in full.
        var derive = "CASE WHEN mode = 'Khata' AND amount > 0 THEN amount ELSE 0 END";
        // When the column exists, a stored change wins and the derived term only fills NULLs. A
        // Khata row of 50 with no stored change counts 50; a Cash row counts 0.
        var balanceTerm = hasExplicit ? "COALESCE(bill_balance_change, " + derive + ")" : derive;

        // Only retail-book rows count, and GROUP BY gives one row per bill, so the dictionary keys
        // are unique.
        return session.Query(
                $"SELECT bill_id, SUM({balanceTerm}) AS moved FROM v2_bill_adjustments WHERE book = @book GROUP BY bill_id",
                new { book = "retail" })
            .ToDictionary(static r => r.Long("bill_id"), static r => r.Dec("moved"));
    }
}
