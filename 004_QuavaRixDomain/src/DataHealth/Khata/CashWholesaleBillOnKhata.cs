namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// W1 — a wholesale bill marked Cash that was saved unpaid, whose balance went on
/// the other party's khata.
///
/// <para><b>The bug.</b> When a wholesale Cash bill was completed while its paid box
/// was still 0, it was saved unpaid: the cash was taken, yet the whole bill was
/// recorded as udhaar.</para>
///
/// <para><b>What this check finds.</b> A wholesale bill, not deleted, whose sale type
/// is Cash, whose paid amount is 0 and whose balance is still open. Whether the money
/// was actually taken is between the shop and the party; this report says what the
/// khata shows, so a correction can be made one party at a time.</para>
/// </summary>
public sealed class CashWholesaleBillOnKhata : IKhataCheck
{
    public string Id => "W1";

    public string Title => "Wholesale cash bills saved as udhaar";

    public string Explanation =>
        "Before the fix, a wholesale Cash bill whose paid box was still 0 when it was "
        + "completed was saved unpaid: the cash was taken but the whole bill went on the "
        + "shop's khata. These bills are listed with the amount; correct them with an "
        + "adjusting entry after checking the cash was received.";

    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var findings = new List<KhataFinding>();
        // Paid at most 0.009 counts as unpaid, and the balance must be above 0.009, so bills
        // rounded to zero on either side are skipped.
        foreach (var row in session.Query(
            @"SELECT w.invoice_number AS invoice_number, w.party_type AS party_type, w.shop_id AS party_id, w.shop_name AS name,
       w.balance AS balance
FROM wholesale_sales w
WHERE w.sale_type = 'Cash' AND w.paid_amount <= 0.009 AND w.balance > 0.009 AND w.status != 'Deleted'
ORDER BY w.id"))
        {
            // Any party type other than "supplier" is treated as a shop.
            var toSupplier = row.Text("party_type") == "supplier";
            var balance = row.Dec("balance");
            findings.Add(new KhataFinding(
                toSupplier ? "supplier" : "shop",
                row.Long("party_id"),
                row.Text("name"),
                row.Text("invoice_number") ?? string.Empty,
                $"Cash bill {row.Text("invoice_number")} of {KhataCheckText.Money(balance)} was saved with nothing paid, so it is on the khata as udhaar.",
                toSupplier ? balance : -balance));
        }
        return KhataCheckText.Result(this, findings);
    }
}
