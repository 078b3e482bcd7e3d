namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// D25 — a cancelled bill that left the bank, the payment promise or a booking behind.
///
/// <para><b>The bug.</b> Cancelling a bill brought the stock back and corrected the
/// khata, but did nothing about the rest of what it touched: a bank-or-wallet payment
/// stayed in the account as money received or paid; a promise made with the bill
/// stayed pending; and a bill cancelled against a booking left its goods counted as
/// collected and kept the advance charged to it.</para>
///
/// <para>Only the findings are named here; nothing is changed.</para>
/// </summary>
public sealed class CancelledBillTraces : IKhataCheck
{
    public string Id => "D25";

    public string Title => "Cancelled bills that left money traces behind";

    public string Explanation =>
        "Before the fix, cancelling a bill brought the stock back and corrected the khata, "
        + "but left its bank or wallet entry, the payment promise made on it "
        + "and, for a booking lifting, the booking's collected goods and advance. "
        + "These traces are listed here only; correct the accounts and bookings with an adjusting entry.";

    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var findings = new List<KhataFinding>();

        // Only bank rows whose source is a sale or wholesale sale with status Deleted are matched.
        // Rows from any other source type are never reported.
        foreach (var row in session.Query(
            @"SELECT t.amount AS amount, t.direction AS direction, a.bank_name AS bank_name,
       COALESCE(s.invoice_number, w.invoice_number) AS invoice_number
FROM bank_transactions t
JOIN bank_accounts a ON a.id = t.account_id
LEFT JOIN sales s ON t.source_type = 'sale' AND s.id = t.source_id
LEFT JOIN wholesale_sales w ON t.source_type = 'wholesale_sale' AND w.id = t.source_id
WHERE (t.source_type = 'sale' AND s.status = 'Deleted') OR (t.source_type = 'wholesale_sale' AND w.status = 'Deleted')
ORDER BY t.id"))
        {
            // Any direction other than "in" is worded as money paid out.
            var direction = row.Text("direction") == "in" ? "received into" : "paid from";
            findings.Add(new KhataFinding(
                null,
                null,
                row.Text("bank_name"),
                row.Text("invoice_number") ?? string.Empty,
                $"Cancelled bill {row.Text("invoice_number")} still has its {KhataCheckText.Money(row.Dec("amount"))} {direction} {row.Text("bank_name")}."));
        }

        // Promises are tied to bills only through the note text written at the counter. A promise
        // with an edited note is never found.
        foreach (var row in session.Query(
            @"SELECT p.customer_id AS customer_id, c.name AS name, s.invoice_number AS invoice_number, p.amount AS amount
FROM recovery_promises p
JOIN sales s ON s.customer_id = p.customer_id AND p.note = 'Promised at the counter on invoice ' || s.invoice_number
LEFT JOIN customers c ON c.id = p.customer_id
WHERE p.status = 'pending' AND s.status = 'Deleted'
ORDER BY p.id"))
        {
            findings.Add(new KhataFinding(
                "customer",
                row.Long("customer_id"),
                row.Text("name"),
                row.Text("invoice_number") ?? string.Empty,
                $"The {KhataCheckText.Money(row.Dec("amount"))} promise made on cancelled bill {row.Text("invoice_number")} is still pending."));
        }

        // Every lifting on a deleted sale is reported, even one with nothing drawn from the
        // advance. Its finding then shows 0 less advance.
        foreach (var row in session.Query(
            @"SELECT b.customer_id AS customer_id, c.name AS name, b.booking_number AS booking_number, s.invoice_number AS invoice_number,
       l.paid_from_advance AS drawn
FROM booking_liftings l
JOIN sales s ON s.id = l.sale_id
JOIN bookings b ON b.id = l.booking_id
LEFT JOIN customers c ON c.id = b.customer_id
WHERE s.status = 'Deleted'
ORDER BY l.id"))
        {
            findings.Add(new KhataFinding(
                "customer",
                row.Long("customer_id"),
                row.Text("name"),
                row.Text("booking_number") + " / " + row.Text("invoice_number"),
                $"Booking {row.Text("booking_number")} still counts the goods of cancelled bill {row.Text("invoice_number")} as collected, and holds {KhataCheckText.Money(row.Dec("drawn"))} less advance."));
        }

        return KhataCheckText.Result(this, findings);
    }
}
