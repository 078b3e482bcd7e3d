namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// D2 — a booking advance put on a customer's khata twice.
///
/// <para><b>The bug.</b> A booking's advance went on the customer's khata when the
/// booking was taken, and again when goods were lifted against the booking or the
/// booking was cancelled. Either way the khata shows the customer more credit than
/// he has.</para>
///
/// <para><b>What this check finds.</b> The same advance counted twice, two places:</para>
///
/// <list type="bullet">
///   <item>a lifting's bill claims the booking's advance was used, yet no
///         "advance used" entry was made on the khata for that bill;</item>
///   <item>a cancelled booking credited its held advance to the khata a second
///         time.</item>
/// </list>
///
/// <para>Nothing is changed.</para>
/// </summary>
public sealed class BookingAdvanceCountedTwice : IKhataCheck
{
    public string Id => "D2";

    public string Title => "Booking advances counted twice";

    public string Explanation =>
        "Before the fix, a booking's advance went on the customer's khata when it was taken, "
        + "and again when goods were lifted against it or the booking was cancelled. "
        + "These records show the customer more credit than he has. "
        + "They are listed here only; correct them with an adjusting entry.";

    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var findings = new List<KhataFinding>();

        // The lifting's bill says the booking's advance paid part of it...
        foreach (var row in session.Query(
            @"SELECT b.customer_id AS customer_id, c.name AS name, b.booking_number AS booking_number,
       s.invoice_number AS invoice_number, l.paid_from_advance AS drawn
FROM booking_liftings l
JOIN bookings b ON b.id = l.booking_id
JOIN sales s ON s.id = l.sale_id
JOIN customers c ON c.id = b.customer_id
WHERE l.paid_from_advance > 0.009 AND s.status != 'Deleted'
  AND NOT EXISTS (SELECT 1 FROM ledgers g
                  WHERE g.entity_type = 'customer' AND g.entity_id = b.customer_id
                    AND g.transaction_type = 'Advance'
                    AND g.description = 'Booking ' || b.booking_number || ': advance used for ' || s.invoice_number)
ORDER BY l.id"))
        {
            // The amount drawn from the advance is the amount still wrongly shown as credit.
            var drawn = row.Dec("drawn");
            findings.Add(new KhataFinding(
                "customer",
                row.Long("customer_id"),
                row.Text("name"),
                row.Text("booking_number") + " / " + row.Text("invoice_number"),
                $"Bill {row.Text("invoice_number")} was paid {KhataCheckText.Money(drawn)} from booking {row.Text("booking_number")}'s advance, but the advance was left on the khata as credit.",
                drawn));
        }

        // ...and a cancelled booking returns its advance a second time.
        foreach (var row in session.Query(
            @"SELECT g.entity_id AS customer_id, c.name AS name, b.booking_number AS booking_number, g.amount AS amount
FROM ledgers g
JOIN bookings b ON b.customer_id = g.entity_id AND g.description = 'Booking ' || b.booking_number || ' cancelled — advance returned'
LEFT JOIN customers c ON c.id = g.entity_id
WHERE g.entity_type = 'customer' AND g.transaction_type = 'Advance'
ORDER BY g.id"))
        {
            // The ledger amount is negated so the finding carries the credit as a positive figure.
            // For example, a stored -500 is reported as 500.
            var amount = -row.Dec("amount");
            findings.Add(new KhataFinding(
                "customer",
                row.Long("customer_id"),
                row.Text("name"),
                row.Text("booking_number") ?? string.Empty,
                $"Cancelling booking {row.Text("booking_number")} credited its held advance of {KhataCheckText.Money(amount)} to the khata a second time.",
                amount));
        }

        return KhataCheckText.Result(this, findings);
    }
}
