/*
 * Three data-health checks derive from BankCheckBase and each overrides Find to list records as
 * BankCheckRow items for an Admin to review; none of them writes anything. Each check first
 * confirms its tables exist through Has and returns an empty list if any is missing. The cheque
 * and supplier checks build one SQL query each, splicing in payment-mode fragments from
 * Payments.PaymentMethods. The closed-day check instead walks every closed day book and asks
 * DayBookRepository for that day's cash paid to shops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// Cleared shop cheques settled into an account whose recovery was recorded in a cash mode
/// and has no matching bank transaction.
/// </summary>
public sealed class ShopChequesDepositedButNotPosted : BankCheckBase
{
    public override string Code => "bank.shop_cheque_deposit_not_posted";
    public override string BugId => "D6";
    public override string Title => "Shop cheques banked but counted as drawer cash";

    public override string Explanation =>
        "These cheques from shops were deposited into an account, but their clearing was recorded as cash in the drawer "
        + "and never added to the account. The day book of that day expects the money in the drawer, and the account's "
        + "balance is short by it. Correcting it is an Admin's audited adjusting entry; nothing is changed automatically.";

    protected override IReadOnlyList<BankCheckRow> Find(DbSession session)
    {
        // A database without any of these tables yields no findings rather than a failing query.
        if (!Has(session, "cheques", "ledgers", "bank_transactions")) return Array.Empty<BankCheckRow>();
        // The raw literal below has no $ prefix, so this fragment is spliced in by replacing the
        // {0} marker. That keeps the ledger's payment mode restricted to the cash modes.
        var cashExpr = Payments.PaymentMethods.SqlIsCash("l.payment_mode");
        // A ledger matches a cheque when it is a shop Recovery for the cheque's party and its
        // description is rebuilt exactly. For example, cheque 1200 with no bank name must read
        // "Cheque 1200", while one with a bank name gets " · " and the name appended. Its absolute
        // amount must also lie within 0.005 of the cheque amount. The ledger is reported only when
        // no bank_transactions row of source 'recovery' points at its id.
        return session.Query(
                """
                SELECT l.id AS ledger_id, l.transaction_date, ABS(l.amount) AS amount, c.id AS cheque_id,
                       c.cheque_number, c.party_name
                FROM cheques c
                JOIN ledgers l
                  ON l.entity_type = 'shop' AND l.entity_id = c.party_id AND l.transaction_type = 'Recovery'
                 AND l.description = 'Cheque ' || c.cheque_number
                                     || CASE WHEN COALESCE(c.bank_name, '') = '' THEN '' ELSE ' · ' || c.bank_name END
                 AND ABS(ABS(l.amount) - c.amount) < 0.005
                WHERE c.party_type = 'shop' AND c.status = 'cleared' AND c.settled_as = 'account' AND {0}
                  AND NOT EXISTS (SELECT 1 FROM bank_transactions t WHERE t.source_type = 'recovery' AND t.source_id = l.id)
                ORDER BY l.transaction_date, l.id
                """.Replace("{0}", cashExpr))
            .Select(r => new BankCheckRow("ledgers", r.Long("ledger_id"), r.Text("transaction_date"), r.Dec("amount"),
                $"Cheque {r.TextOrEmpty("cheque_number")} (register #{r.Long("cheque_id")}) "
                + $"from {r.Text("party_name") ?? "a shop"}, banked but recorded as cash"))
            .ToList();
    }
}

/// <summary>
/// Closed days on which cash was paid to shops, which the day book now counts out of the drawer.
/// </summary>
public sealed class ClosedDaysWithShopPayments : BankCheckBase
{
    public override string Code => "bank.closed_day_shop_payments";
    public override string BugId => "D6";
    public override string Title => "Closed days whose drawer now counts money paid to shops";

    public override string Explanation =>
        "Money paid to shops was missing from the day book when these days were closed, so the drawer looked short by it. The day book "
        + "now counts it, so each day's expected cash is lower by that amount and its shortage smaller. The records are right; an Admin "
        + "can note the change on the day (reopening is audited); nothing is changed automatically.";

    protected override IReadOnlyList<BankCheckRow> Find(DbSession session)
    {
        if (!Has(session, "ledgers", "day_book")) return Array.Empty<BankCheckRow>();
        // Each finding points at the day_book row with the lowest id among that date's closed
        // books.
        var rows = new List<BankCheckRow>();
        // One row per day, even where more than one closed book exists for it.
        foreach (var day in session.Query(
                     "SELECT book_date, MIN(id) AS id FROM day_book WHERE closed_at IS NOT NULL GROUP BY book_date ORDER BY book_date"))
        {
            var date = day.TextOrEmpty("book_date");
            // The third argument is passed as an empty string. When the repository returns no row,
            // the day counts as zero paid.
            var paid = DayBook.DayBookRepository.ShopPaymentsOn(session, date, string.Empty)?.Dec("cash_out") ?? 0m;
            // Totals of half a paisa or less are treated as rounding residue, so those days are
            // not listed.
            if (paid > 0.005m)
            {
                rows.Add(new BankCheckRow("day_book", day.Long("id"), date, paid,
                    $"{date}: Rs {paid.ToInvariant()} paid to shops in cash now counted out of the drawer"));
            }
        }
        return rows;
    }
}

/// <summary>
/// Money returned by a supplier (a negative supplier payment) through a bank or wallet mode
/// that has no matching bank transaction.
/// </summary>
public sealed class SupplierReceiptsNeverPosted : BankCheckBase
{
    public override string Code => "bank.supplier_receipt_never_posted";
    public override string BugId => "D24";
    public override string Title => "Money from suppliers that never reached the account";

    public override string Explanation =>
        "These amounts came back from a supplier by a wallet or bank method, but were never added to the account. "
        + "The wallet or bank balance is lower than the real statement by their total. Correcting it is an "
        + "Admin's audited adjusting entry; nothing is changed automatically.";

    protected override IReadOnlyList<BankCheckRow> Find(DbSession session)
    {
        // When account posting is disabled, no finding is reported even if the tables exist.
        if (!Has(session, "supplier_payments", "suppliers", "bank_transactions") || !Banking.AccountPosting.IsEnabled(session))
        {
            return Array.Empty<BankCheckRow>();
        }
        // A bank or wallet mode here is any mode that is neither a cash mode nor drawn from an
        // advance.
        var bankMode = $"NOT {Payments.PaymentMethods.SqlIsCash("sp.payment_mode")} AND NOT {Payments.PaymentMethods.SqlIsFromAdvance("sp.payment_mode")}";
        // Only negative supplier payments are treated as money coming back; ABS reports them as
        // positive amounts. The LEFT JOIN keeps payments whose supplier row is gone, and their
        // label falls back to "a supplier". A payment counts as unposted when no bank_transactions
        // row of source 'supplier_payment' refers to its id.
        return session.Query(
                $"""
                SELECT sp.id, sp.payment_date, ABS(sp.amount) AS amount, sp.payment_mode, sp.notes, s.company_name
                FROM supplier_payments sp
                LEFT JOIN suppliers s ON s.id = sp.supplier_id
                WHERE sp.amount < 0
                  AND {bankMode}
                  AND NOT EXISTS (SELECT 1 FROM bank_transactions t WHERE t.source_type = 'supplier_payment' AND t.source_id = sp.id)
                ORDER BY sp.payment_date, sp.id
                """)
            .Select(r => new BankCheckRow("supplier_payments", r.Long("id"), r.Text("payment_date"), r.Dec("amount"),
                $"From {r.Text("company_name") ?? "a supplier"}: {r.TextOrEmpty("notes")} ({r.TextOrEmpty("payment_mode")})"))
            .ToList();
    }
}
