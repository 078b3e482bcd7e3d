/*
 * Lists every expense-sourced bank entry whose expense row is gone, is now paid in cash, or
 * differs from the entry by at least 0.005, as read-only rows keyed to the bank entry. Each row's
 * amount is the entry's own posted amount, and its text names which of the three cases applied.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// A bank entry posted for an expense that was later deleted, or edited to another
/// amount or to cash — either way the account's balance no longer tracks the expense it
/// describes.
/// </summary>
public sealed class ExpenseEntriesLeftBehind : BankCheckBase
{
    /// <inheritdoc/>
    public override string Code => "bank.expense_entry_left_behind";

    /// <inheritdoc/>
    public override string BugId => "D26";

    /// <inheritdoc/>
    public override string Title => "Bank entries of expenses that were edited or deleted";

    /// <inheritdoc/>
    public override string Explanation =>
        "These wallet or bank entries were posted for an expense that was later deleted, or edited to " +
        "another amount or to cash, and the entry stayed as it was. The account's balance is lower than " +
        "it should be by the entry (or by the difference). Correcting it is an Admin's audited " +
        "adjusting entry; nothing is changed automatically.";

    /// <inheritdoc/>
    protected override IReadOnlyList<BankCheckRow> Find(DbSession session)
    {
        // The query joins all three tables, so a database lacking any of them returns an empty
        // list instead of a failing query.
        if (!Has(session, "bank_transactions", "bank_accounts", "expenses"))
        {
            return Array.Empty<BankCheckRow>();
        }

        // The LEFT JOIN keeps entries whose expense was deleted, leaving expense_id null. The text
        // tests deletion first, then cash, then amount, so a cash expense with a changed amount
        // reads as cash. Example: entry 500, expense edited to 450: the gap of 50 passes the 0.005
        // test, and the row reports 500 with the text "is now 450".
        return session.Query(
            "SELECT t.id, t.txn_date, t.amount, t.source_id, t.reference, t.notes, a.bank_name,\n" +
            "       e.id AS expense_id, e.amount AS expense_amount, e.payment_mode\n" +
            "FROM bank_transactions t\n" +
            "JOIN bank_accounts a ON a.id = t.account_id\n" +
            "LEFT JOIN expenses e ON e.id = t.source_id\n" +
            "WHERE t.source_type = 'expense'\n" +
            "  AND (e.id IS NULL OR " + PaymentMethods.SqlIsCash("e.payment_mode") + " OR ABS(t.amount - e.amount) >= 0.005)\n" +
            "ORDER BY t.txn_date, t.id")
            .Select(r => new BankCheckRow(
                "bank_transactions",
                r.Long("id"),
                r.Text("txn_date"),
                r.Dec("amount"),
                $"{r.TextOrEmpty("reference")}: {r.TextOrEmpty("notes")} in {r.TextOrEmpty("bank_name")}" +
                    " — " +
                    (r.IsNull("expense_id")
                        ? $"expense #{r.NullableLong("source_id")} was deleted"
                        : PaymentMethods.IsCash(r.Text("payment_mode"))
                            ? $"expense #{r.Long("expense_id")} is now paid in cash"
                            : $"expense #{r.Long("expense_id")} is now {Core.Dec.ToInvariant(r.Dec("expense_amount"))}")))
            .ToList();
    }
}
