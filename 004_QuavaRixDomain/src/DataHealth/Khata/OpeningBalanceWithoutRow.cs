namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>
/// A party whose balance carries his opening figure without a khata line for it
/// ever being written: the "transactions only" data reset put the balance back to
/// its opening figure but deleted the line that records it.
/// </summary>
public sealed class OpeningBalanceWithoutRow : IKhataCheck
{
    /// <inheritdoc />
    public string Id => "D23";

    /// <inheritdoc />
    public string Title => "Opening balances the khata does not show";

    /// <inheritdoc />
    public string Explanation =>
        "Before the fix, the \"transactions only\" data reset put each balance back to its " +
        "opening figure but deleted the khata line that records it, so the statement does not " +
        "explain the balance. These parties are listed with their opening figure; nothing is " +
        "owed differently.";

    /// <inheritdoc />
    public KhataCheckResult Run(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var findings = new List<KhataFinding>();

        (string Table, string Entity, string Name)[] sides =
        [
            ("customers", "customer", "name"),
            ("suppliers", "supplier", "company_name"),
            ("shops", "shop", "shop_name"),
        ];

        foreach (var (table, entity, name) in sides)
        {
            // The table and name column come from the fixed list above, never from input; only the
            // entity type goes in as a parameter.
            var rows = session.Query(
                $"""
                 SELECT p.id AS id, p.{name} AS name, p.opening_balance AS opening, p.balance AS balance,
                        (SELECT COALESCE(SUM(l.amount), 0) FROM ledgers l WHERE l.entity_type = @entity AND l.entity_id = p.id) AS rows_sum
                 FROM {table} p
                 WHERE COALESCE(p.opening_balance, 0) <> 0
                   AND NOT EXISTS (SELECT 1 FROM ledgers o WHERE o.entity_type = @entity AND o.entity_id = p.id AND o.transaction_type = 'OpeningBalance')
                 ORDER BY p.id
                 """,
                new
                {
                    entity
                });

            foreach (var row in rows)
            {
                // Only parties with a nonzero opening and no OpeningBalance line reach here.
                var opening = row.Dec("opening");
                // The balance carries the opening on top of the rows; anything but
                // the opening gap is some other drift that appears in a listing of
                // its own.
                var detached = row.Dec("balance") - row.Dec("rows_sum") - opening;
                // Keep only parties whose whole gap is the opening. Example: opening 500, rows
                // summing 1,200, balance 1,700 gives 0 and is listed; balance 1,750 leaves 50 and
                // is skipped here.
                if (Math.Abs(detached) >= 0.01m)
                {
                    continue;
                }

                findings.Add(new KhataFinding(
                    entity, row.Long("id"), row.Text("name"), entity + " " + row.Long("id"),
                    "The opening balance of " + KhataCheckText.Money(opening) + " is in the balance but no khata line shows it."));
            }
        }

        return KhataCheckText.Result(this, findings);
    }
}
