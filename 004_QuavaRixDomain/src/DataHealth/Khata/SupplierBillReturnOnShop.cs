namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// A non-cash return on a wholesale bill issued to a supplier that was booked as a
/// shop return: the credit landed on the wholesale shop with the same internal
/// number while the supplier's record did not move. The findings name both
/// accounts behind the number so an Admin can see whom the figure really belongs to.
/// </summary>
public sealed class SupplierBillReturnOnShop : IKhataCheck
{
    /// <inheritdoc />
    public string Id => "D4";

    /// <inheritdoc />
    public string Title => "Returns on supplier bills credited to a shop";

    /// <inheritdoc />
    public string Explanation =>
        "Before the fix, goods returned against a wholesale bill made out to a supplier were " +
        "credited to the wholesale shop with the same internal number, and the supplier's " +
        "account did not move. Both accounts are listed with the amount; correct them with " +
        "adjusting entries.";

    /// <inheritdoc />
    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var findings = new List<KhataFinding>();

        // The shop the return hit is the one whose id equals the bill's party id.
        var rows = session.Query(
            """
            SELECT r.return_number AS return_number, r.total AS total, w.invoice_number AS invoice_number, w.shop_id AS party_id,
                   w.shop_name AS supplier_name, sh.shop_name AS shop_name, sh.id AS shop_id
            FROM wholesale_returns r
            JOIN wholesale_sales w ON w.id = r.sale_id
            LEFT JOIN shops sh ON sh.id = w.shop_id
            WHERE w.party_type = 'supplier' AND COALESCE(r.party_type, 'shop') = 'shop' AND COALESCE(r.refund_mode, '') <> 'Cash'
            ORDER BY r.id
            """);

        foreach (var row in rows)
        {
            var total = row.Dec("total");
            var label = row.Text("return_number") + " / " + row.Text("invoice_number");

            // If no shop has that id, only the supplier side is listed.
            if (row.NullableLong("shop_id") is { } shopId)
            {
                findings.Add(new KhataFinding(
                    "shop", shopId, row.Text("shop_name"), label,
                    $"Return {row.Text("return_number")} on supplier bill {row.Text("invoice_number")} took " +
                    $"{KhataCheckText.Money(total)} off this shop's khata.", total));
            }

            // Both entries carry the return total, so the result's Amount counts it twice, once
            // per account.
            findings.Add(new KhataFinding(
                "supplier", row.Long("party_id"), row.Text("supplier_name"), label,
                $"Return {row.Text("return_number")} on bill {row.Text("invoice_number")} never reached " +
                "this supplier's account.", total));
        }

        return KhataCheckText.Result(this, findings);
    }
}
