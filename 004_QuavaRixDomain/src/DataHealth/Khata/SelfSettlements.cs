namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// A settlement recorded between a party and an account linked to the same person:
/// it wrote two khata lines that cancel out for that person, and still marked his
/// bills and the supplier's purchases as paid although nothing was handed over.
/// </summary>
public sealed class SelfSettlements : IKhataCheck
{
    /// <inheritdoc />
    public string Id => "D11";

    /// <inheritdoc />
    public string Title => "Settlements of a party with itself";

    /// <inheritdoc />
    public string Explanation =>
        "Before the fix, a settlement could be recorded between a customer and his own linked " +
        "supplier account. It wrote two khata lines that cancel out, and still marked his bills " +
        "and the supplier's purchases as paid. These settlements are listed here only.";

    /// <inheritdoc />
    public KhataCheckResult Run(DbSession session)
    {
        // Only the settlements themselves are listed; no amount is summed, since the lines cancel
        // for the person.
        ArgumentNullException.ThrowIfNull(session);
        var findings = new List<KhataFinding>();

        // The settlement record carries both names, so the finding shows who it is.
        var rows = session.Query(
            """
            SELECT p.settlement_number AS number, p.customer_id AS customer_id, p.customer_name AS name, p.supplier_name AS supplier_name,
                   p.amount AS amount
            FROM party_settlements p
            LEFT JOIN customers c ON c.id = p.customer_id
            LEFT JOIN suppliers s ON s.id = p.supplier_id
            WHERE p.status <> 'Cancelled'
              AND (c.linked_supplier_id = p.supplier_id OR s.linked_customer_id = p.customer_id)
            ORDER BY p.id
            """);

        foreach (var row in rows)
        {
            findings.Add(new KhataFinding(
                "customer", row.Long("customer_id"), row.Text("name"), row.Text("number") ?? string.Empty,
                $"Settlement {row.Text("number")} of {KhataCheckText.Money(row.Dec("amount"))} is between " +
                $"{row.Text("name")} and his own supplier account {row.Text("supplier_name")}: its khata " +
                "lines cancel out, but bills and purchases were marked paid."));
        }

        return KhataCheckText.Result(this, findings);
    }
}
