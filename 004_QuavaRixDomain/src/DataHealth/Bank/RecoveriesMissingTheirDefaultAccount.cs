using QuavaRix.Data;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// A Recovery by a wallet or bank method whose default account the dialog showed, but that
/// never posted (N08) — its ledger line and day book keep their figures; the bank trail and
/// the account statement are the part that is short.
/// </summary>
/// <remarks>
/// The paper cheque given to the supplier is excluded: it already has the Endorsed check's
/// exact navigable row, and flattening both messages into one would lose that row's link.
/// </remarks>
public sealed class RecoveriesMissingTheirDefaultAccount : DefaultAccountMissedCheck
{
    /// <summary>
    /// Leading space and brackets must match the suffix the endorsed-cheque text ends with, or
    /// those recoveries are reported twice.
    /// </summary>
    private const string ToSupplierText = " (given to supplier)";

    /// <summary>
    /// {0} is the banked filter and {1} excludes cheques given to a supplier. An entry counts as
    /// posted if it names the ledger line or the customer, matches to half a paisa, and falls on
    /// the same calendar day (first ten characters of the date), so entries linked to the customer
    /// still count here.
    /// </summary>
    private const string Sql =
        "SELECT l.id, l.transaction_date, ABS(l.amount) AS amount, l.payment_mode, l.description, c.name\n" +
        "FROM ledgers l\n" +
        "LEFT JOIN customers c ON c.id = l.entity_id\n" +
        "WHERE l.entity_type = 'customer' AND l.transaction_type = 'Recovery' AND {0}\n" +
        "  AND {1}\n" +
        "  AND NOT EXISTS (SELECT 1 FROM bank_transactions t\n" +
        "                  WHERE t.source_type = 'recovery'\n" +
        "                    AND (t.source_id = l.id OR t.source_id = l.entity_id)\n" +
        "                    AND ABS(t.amount - ABS(l.amount)) < 0.005\n" +
        "                    AND substr(t.txn_date, 1, 10) = substr(l.transaction_date, 1, 10))\n" +
        "ORDER BY l.transaction_date, l.id";

    /// <inheritdoc/>
    public override string Code => "bank.recovery_default_account_missed";

    /// <inheritdoc/>
    public override string BugId => "N08";

    /// <inheritdoc/>
    public override string Title => "Recoveries by wallet or bank that never reached the account";

    /// <inheritdoc/>
    public override string Explanation =>
        "These payments from customers came by a wallet or bank method whose default account the Recovery " +
        "dialog showed, but they were never added to that account. The wallet or bank balance is lower " +
        "than the real statement by their total. Correcting it is an Admin's audited adjusting entry; " +
        "nothing is changed automatically.";

    /// <inheritdoc/>
    protected override string MethodColumn => "l.payment_mode";

    /// <inheritdoc/>
    protected override IEnumerable<(string Method, BankCheckRow Row)> Candidates(DbSession session, string banked) =>
        !Has(session, "ledgers", "customers")
            ? Array.Empty<(string Method, BankCheckRow Row)>()
            : session.Query(string.Format(Sql, banked, session.Dialect.NotLike("COALESCE(l.description, '')", "'%" + ToSupplierText + "'")), null).Select(r => (
                r.Text("payment_mode"),
                new BankCheckRow(
                    "ledgers",
                    r.Long("id"),
                    r.Text("transaction_date"),
                    r.Dec("amount"),
                    $"{r.Text("name") ?? "A customer"}: {r.TextOrEmpty("description")} ({r.TextOrEmpty("payment_mode")})")));
}
