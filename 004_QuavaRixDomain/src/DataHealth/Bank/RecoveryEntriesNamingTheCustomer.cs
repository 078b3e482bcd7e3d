using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// Bank entries for recoveries and loans whose <c>source_id</c> points at the customer (or
/// shop) rather than at the matching recovery or loan ledger line. Amounts and balances are
/// untouched; the register shows the wrong (or no) account name in the Source column.
/// </summary>
public sealed class RecoveryEntriesNamingTheCustomer : BankCheckBase
{
    /// <inheritdoc/>
    public override string Code => "bank.recovery_entry_names_customer";

    /// <inheritdoc/>
    public override string BugId => "D7";

    /// <inheritdoc/>
    public override string Title => "Recovery and loan entries linked to the customer, not the payment";

    /// <inheritdoc/>
    public override string Explanation =>
        "These wallet or bank entries of customer payments and cash loans point at the customer instead of " +
        "the payment. Amounts and balances are right, but the Daily Register shows a wrong or missing " +
        "account name for them. Linking them to their payments is an Admin-run, audited correction; " +
        "nothing is changed automatically.";

    /// <inheritdoc/>
    protected override IReadOnlyList<BankCheckRow> Find(DbSession session)
    {
        // The ledger link cannot be tested without all four tables.
        if (!Has(session, "bank_transactions", "bank_accounts", "ledgers", "customers"))
        {
            return Array.Empty<BankCheckRow>();
        }

        // A loan entry must name a Loan line and a recovery entry a Recovery line, of a customer
        // or shop, within 0.001. Anything else, including an id that is really a customer's, is
        // reported; the customer join only supplies a name when one exists.
        return session.Query(
            "SELECT t.id, t.txn_date, t.amount, t.source_type, t.source_id, a.bank_name, c.name\n" +
            "FROM bank_transactions t\n" +
            "JOIN bank_accounts a ON a.id = t.account_id\n" +
            "LEFT JOIN customers c ON c.id = t.source_id\n" +
            "WHERE t.source_type IN ('recovery', 'loan') AND t.source_id IS NOT NULL\n" +
            "  AND NOT EXISTS (SELECT 1 FROM ledgers l\n" +
            "                  WHERE l.id = t.source_id AND l.entity_type IN ('customer', 'shop')\n" +
            "                    AND l.transaction_type = CASE WHEN t.source_type = 'loan' THEN 'Loan' ELSE 'Recovery' END\n" +
            "                    AND ABS(ABS(l.amount) - t.amount) < 0.001)\n" +
            "ORDER BY t.txn_date, t.id")
            .Select(r => new BankCheckRow(
                "bank_transactions",
                r.Long("id"),
                r.Text("txn_date"),
                r.Dec("amount"),
                $"{(r.Text("source_type") == "loan" ? "Loan" : "Recovery")} in {r.TextOrEmpty("bank_name")} " +
                    $"linked to customer #{r.Long("source_id")}" +
                    (r.Text("name") is { } name ? $" ({name})" : string.Empty)))
            .ToList();
    }
}
