using QuavaRix.Data;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// An expense paid by a wallet or bank method whose balance was never reduced because the
/// form's default account was not picked again — the wallet or bank trail is short, the
/// statement is not.
/// </summary>
/// <remarks>
/// Expenses with <c>reference_type</c> are paid off an open payable, so a full posting here
/// would count that cash out twice; they are left out.
/// </remarks>
public sealed class ExpensesMissingTheirDefaultAccount : DefaultAccountMissedCheck
{
    /// <summary>
    /// {0} takes the banked-method filter; any bank entry with this expense as source counts as
    /// posted, whatever its amount, since a differing amount belongs to the left-behind check.
    /// </summary>
    private const string Sql =
        "SELECT e.id, e.expense_date, e.amount, e.payment_mode, e.category, e.description\n" +
        "FROM expenses e\n" +
        "WHERE {0}\n" +
        "  AND e.reference_type IS NULL\n" +
        "  AND e.category NOT IN ('Opening Balance', 'Write-off')\n" +
        "  AND NOT EXISTS (SELECT 1 FROM bank_transactions t WHERE t.source_type = 'expense' AND t.source_id = e.id)\n" +
        "ORDER BY e.expense_date, e.id";

    /// <inheritdoc/>
    public override string Code => "bank.expense_default_account_missed";

    /// <inheritdoc/>
    public override string BugId => "U41";

    /// <inheritdoc/>
    public override string Title => "Expenses paid by wallet or bank that never left the account";

    /// <inheritdoc/>
    public override string Explanation =>
        "These expenses were paid by a wallet or bank method whose default account the form showed, but " +
        "the account's balance was never reduced, because the account was not picked again. The wallet " +
        "or bank balance is higher than the real statement by their total. Correcting it is an Admin's " +
        "audited adjusting entry; nothing is changed automatically.";

    /// <inheritdoc/>
    protected override string MethodColumn => "e.payment_mode";

    /// <inheritdoc/>
    protected override IEnumerable<(string Method, BankCheckRow Row)> Candidates(DbSession session, string banked) =>
        !Has(session, "expenses")
            ? Array.Empty<(string Method, BankCheckRow Row)>()
            : session.Query(string.Format(Sql, banked), null).Select(r => (
                r.Text("payment_mode"),
                new BankCheckRow(
                    "expenses",
                    r.Long("id"),
                    r.Text("expense_date"),
                    r.Dec("amount"),
                    $"{r.TextOrEmpty("category")}: {r.TextOrEmpty("description")} ({r.TextOrEmpty("payment_mode")})")));
}
