namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// D18 — an invoice number used by more than one bill.
///
/// <para><b>The bug.</b> When the next-number setting was lowered, a retail bill could
/// get a number a wholesale bill already had, so registers and printed bills showed the
/// same number twice.</para>
///
/// <para><b>What this check finds.</b> A number used by two or more retail or wholesale
/// bills.</para>
///
/// <para>No money figure: the bills are intact, only the number on them is shared.</para>
/// </summary>
public sealed class DuplicateInvoiceNumbers : IKhataCheck
{
    public string Id => "D18";

    public string Title => "Invoice numbers used by two bills";

    public string Explanation =>
        "Before the fix, a retail bill could get a number a wholesale bill already had, "
        + "when the next-number setting was lowered. These numbers are listed with the bills "
        + "that share them; nothing on the khata is wrong, "
        + "but registers and printed bills show the same number twice.";

    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var findings = new List<KhataFinding>();
        // UNION ALL keeps repeats, so a number used twice within one kind still counts. The retail
        // and wholesale flags say which tables the uses came from.
        foreach (var row in session.Query(
            @"SELECT invoice_number AS invoice_number, SUM(retail) AS retail, SUM(wholesale) AS wholesale
FROM (SELECT invoice_number, 1 AS retail, 0 AS wholesale FROM sales WHERE invoice_number IS NOT NULL
      UNION ALL
      SELECT invoice_number, 0 AS retail, 1 AS wholesale FROM wholesale_sales WHERE invoice_number IS NOT NULL) b
GROUP BY invoice_number
HAVING COUNT(*) > 1
ORDER BY invoice_number"))
        {
            var retail = row.Long("retail");
            var wholesale = row.Long("wholesale");
            // Two plain-plural wordings are used for a single kind, because a count above one with
            // none of the other kind means at least two bills of that kind.
            var kinds = retail == 0 ? $"{wholesale} wholesale bills"
                      : wholesale == 0 ? $"{retail} retail bills"
                      : $"{retail} retail and {wholesale} wholesale bill(s)";
            findings.Add(new KhataFinding(
                null,
                null,
                row.Text("invoice_number"),
                row.Text("invoice_number") ?? string.Empty,
                row.Text("invoice_number") + " is the number of " + kinds + "."));
        }
        return KhataCheckText.Result(this, findings);
    }
}
