using QuavaRix.Data;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// A purchase paid in part or in full by a wallet or bank method whose default account the
/// form showed, but that never posted (N09) — one full posting, because only the paid
/// amount leaves the account.
/// </summary>
public sealed class PurchasesMissingTheirDefaultAccount : DefaultAccountMissedCheck
{
    /// <summary>
    /// Only the paid part leaves the account, so unpaid purchases (at most 0.005) and deleted ones
    /// are skipped.
    /// </summary>
    private const string Sql =
        "SELECT p.id, p.purchase_date, p.paid_amount, p.payment_mode, p.invoice_number, s.company_name\n" +
        "FROM purchases p\n" +
        "LEFT JOIN suppliers s ON s.id = p.supplier_id\n" +
        "WHERE {0} AND p.status != 'Deleted' AND p.paid_amount > 0.005\n" +
        "  AND NOT EXISTS (SELECT 1 FROM bank_transactions t WHERE t.source_type = 'purchase' AND t.source_id = p.id)\n" +
        "ORDER BY p.purchase_date, p.id";

    /// <inheritdoc/>
    public override string Code => "bank.purchase_default_account_missed";

    /// <inheritdoc/>
    public override string BugId => "N09";

    /// <inheritdoc/>
    public override string Title => "Purchases paid by wallet or bank that never left the account";

    /// <inheritdoc/>
    public override string Explanation =>
        "These purchases were paid (in part or in full) by a wallet or bank method whose default account " +
        "the purchase form showed, but the account's balance was never reduced. The wallet or bank " +
        "balance is higher than the real statement by their paid total. Correcting it is an Admin's " +
        "audited adjusting entry; nothing is changed automatically.";

    /// <inheritdoc/>
    protected override string MethodColumn => "p.payment_mode";

    /// <inheritdoc/>
    protected override IEnumerable<(string Method, BankCheckRow Row)> Candidates(DbSession session, string banked) =>
        !Has(session, "purchases", "suppliers")
            ? Array.Empty<(string Method, BankCheckRow Row)>()
            : session.Query(string.Format(Sql, banked), null).Select(r => (
                r.Text("payment_mode"),
                new BankCheckRow(
                    "purchases",
                    r.Long("id"),
                    r.Text("purchase_date"),
                    r.Dec("paid_amount"),
                    $"{r.TextOrEmpty("invoice_number")} from {r.Text("company_name") ?? "a supplier"} ({r.TextOrEmpty("payment_mode")})")));
}
