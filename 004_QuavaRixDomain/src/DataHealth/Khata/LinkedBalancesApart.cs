namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// The two sides of a link between a customer (or shop) and a supplier, seen from
/// both ends, whose balances do not mirror each other: one person is both your
/// customer and your supplier, so he owes you and you owe him the same amount, and
/// changing one side without the other leaves them disagreeing.
/// </summary>
public sealed class LinkedBalancesApart : IKhataCheck
{
    /// <inheritdoc />
    public string Id => "D9";

    /// <inheritdoc />
    public string Title => "Linked customer and supplier balances that do not agree";

    /// <inheritdoc />
    public string Explanation =>
        "When one person is both your customer (or shop) and your supplier, the two balances " +
        "mirror each other. Before the fix, editing an opening balance or cancelling a booking " +
        "changed one side only. These pairs are listed with the difference; correct them with " +
        "an adjusting entry.";

    /// <inheritdoc />
    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var findings = new List<KhataFinding>();

        var rows = session.Query(
            """
            SELECT s.id AS id, s.company_name AS name, s.balance AS balance, s.linked_customer_id AS customer_id, s.linked_shop_id AS shop_id,
                   c.balance AS customer_balance, c.name AS customer_name, sh.balance AS shop_balance, sh.shop_name AS shop_name
            FROM suppliers s
            LEFT JOIN customers c ON c.id = s.linked_customer_id
            LEFT JOIN shops sh ON sh.id = s.linked_shop_id
            WHERE s.linked_customer_id IS NOT NULL OR s.linked_shop_id IS NOT NULL
            ORDER BY s.id
            """);

        foreach (var row in rows)
        {
            // Both links set at once is listed on its own, and the balance is still compared below
            // against one of them.
            if (row.NullableLong("customer_id") is not null && row.NullableLong("shop_id") is not null)
            {
                findings.Add(new KhataFinding(
                    "supplier", row.Long("id"), row.Text("name"), "supplier " + row.Long("id"),
                    $"This supplier is linked to customer {row.Text("customer_name")} and to shop {row.Text("shop_name")} at once."));
            }

            // The shop side wins when both links exist; with neither balance present there is
            // nothing to compare.
            var (balance, label) = row.NullableLong("shop_id") is not null && !row.IsNull("shop_balance")
                ? ((decimal?)row.Dec("shop_balance"), row.Text("shop_name"))
                : row.IsNull("customer_balance") ? ((decimal?)null, null) : ((decimal?)row.Dec("customer_balance"), row.Text("customer_name"));
            if (balance is not { } linked)
            {
                continue;
            }

            var supplier = row.Dec("balance");
            // Mirrored balances sum to zero; a gap under one paisa is rounding. Example: supplier
            // -800 against customer 800 passes.
            if (Math.Abs(supplier + linked) < 0.01m)
            {
                continue;
            }

            // The supplier balance carries the link's reserved negative, so a
            // consistent pair sums to zero; the gap is what each end should move.
            var gap = -linked - supplier;
            findings.Add(new KhataFinding(
                "supplier", row.Long("id"), row.Text("name"), "supplier " + row.Long("id"),
                $"Balance {KhataCheckText.Money(supplier)} does not mirror {label}'s {KhataCheckText.Money(linked)}.",
                gap));
        }

        return KhataCheckText.Result(this, findings);
    }
}
