using QuavaRix.Data;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// Customer cheques passed on to a supplier and recorded, at their clearing, as cash received
/// — a figure the day book knows nothing of, so every reconciliation of that day carries the
/// cheque's amount as a drawer shortage. Only paper moved; the entry is simply in the wrong shape.
/// </summary>
public sealed class EndorsedChequeCashRecoveries : BankCheckBase
{
    /// <summary>
    /// Only 'Cheque '-prefixed recoveries are materialised, so the join compares full descriptions
    /// on a small set. The rebuilt text must match how the description was written, including the
    /// optional ' · bank' part; amounts must agree to half a paisa.
    /// </summary>
    private const string Sql =
        "WITH passed AS MATERIALIZED (\n" +
        "  SELECT id, transaction_date, amount, entity_type, description, payment_mode FROM ledgers\n" +
        "  WHERE transaction_type = 'Recovery' AND entity_type IN ('customer', 'shop', 'supplier')\n" +
        "    AND substr(description, 1, 7) = 'Cheque ')\n" +
        "SELECT l.id AS ledger_id, l.transaction_date, ABS(l.amount) AS amount, l.entity_type,\n" +
        "       c.id AS cheque_id, c.cheque_number, c.party_name\n" +
        "FROM cheques c\n" +
        "JOIN passed l\n" +
        "  ON l.description = 'Cheque ' || c.cheque_number\n" +
        "                     || CASE WHEN COALESCE(c.bank_name, '') = '' THEN '' ELSE ' · ' || c.bank_name END\n" +
        "                     || ' (given to supplier)'\n" +
        " AND ABS(ABS(l.amount) - c.amount) < 0.005\n" +
        "WHERE c.status = 'cleared' AND c.settled_as = 'endorsed' AND {0}\n" +
        "ORDER BY l.transaction_date, l.id";

    /// <inheritdoc/>
    public override string Code => "bank.endorsed_cheque_cash_recovery";

    /// <inheritdoc/>
    public override string BugId => "D5";

    /// <inheritdoc/>
    public override string Title => "Passed-on cheques counted as drawer cash";

    /// <inheritdoc/>
    public override string Explanation =>
        "A customer's cheque passed to a supplier was recorded, when it cleared, as cash received. " +
        "The day book of that day expects the cheque's amount in the drawer, so the drawer looks short " +
        "by it. Only paper moved. Correcting it is an Admin's audited adjusting entry; nothing is " +
        "changed automatically.";

    /// <inheritdoc/>
    protected override IReadOnlyList<BankCheckRow> Find(DbSession session)
    {
        // Without the cheque register or ledgers there is nothing to pair, so nothing is reported.
        if (!Has(session, "cheques", "ledgers"))
        {
            return Array.Empty<BankCheckRow>();
        }

        // {0} keeps only recoveries whose method reads as cash; endorsed cheques posted some other
        // way are not this shape.
        return session.Query(string.Format(Sql, PaymentMethods.SqlIsCash("l.payment_mode")))
            .Select(r => new BankCheckRow(
                "ledgers",
                r.Long("ledger_id"),
                r.Text("transaction_date"),
                r.Dec("amount"),
                $"Cheque {r.TextOrEmpty("cheque_number")} (register #{r.Long("cheque_id")}) from " +
                    $"{r.Text("party_name") ?? "a " + r.TextOrEmpty("entity_type")}, recorded as cash"))
            .ToList();
    }
}
