/*
 * Finds customers that name a linked supplier whose record does not link back to them. One query
 * does the matching, and each row it returns becomes a customer finding whose text says why the
 * link is broken. No amount is attached to these findings.
 */
namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// A customer linked to a supplier whose link does not point back: the supplier
/// row is gone, has no customer link, or points at another customer.
/// </summary>
public sealed class OneSidedLinks : IKhataCheck
{
    /// <inheritdoc />
    public string Id => "P01";

    /// <inheritdoc />
    public string Title => "Customer links that point one way only";

    /// <inheritdoc />
    public string Explanation =>
        "Before the fix, turning a customer into a wholesale shop moved the supplier link to " +
        "the shop but left the old customer record pointing at the supplier. These links are " +
        "listed here only; an Admin can clear them later.";

    /// <inheritdoc />
    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var findings = new List<KhataFinding>();

        // The WHERE keeps only broken links. The LEFT JOIN leaves the supplier columns null when
        // the supplier row is gone, and the other two tests catch a supplier with no customer link
        // or with a link to a different customer. A consistent pair never appears.
        var rows = session.Query(
            """
            SELECT c.id AS id, c.name AS name, c.linked_supplier_id AS supplier_id, s.company_name AS supplier_name,
                   s.linked_customer_id AS back, s.linked_shop_id AS shop
            FROM customers c
            LEFT JOIN suppliers s ON s.id = c.linked_supplier_id
            WHERE c.linked_supplier_id IS NOT NULL AND (s.id IS NULL OR s.linked_customer_id IS NULL OR s.linked_customer_id <> c.id)
            ORDER BY c.id
            """);

        foreach (var row in rows)
        {
            // A null supplier_name is read as a missing supplier row. Otherwise the text says the
            // supplier is linked to a shop, giving its id, or that it simply does not point back.
            var other = row.IsNull("supplier_name")
                ? "a supplier that no longer exists"
                : row.Text("supplier_name") + (row.NullableLong("shop") is { } shop
                    ? $", which is linked to shop {shop}"
                    : ", which does not point back");

            findings.Add(new KhataFinding(
                "customer", row.Long("id"), row.Text("name"), "customer " + row.Long("id"),
                "This customer is linked to " + other + "."));
        }

        return KhataCheckText.Result(this, findings);
    }
}
