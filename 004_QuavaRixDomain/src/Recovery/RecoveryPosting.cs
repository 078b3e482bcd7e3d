using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Recovery;

/// <summary>A loan just handed out: how the balance moved, and where the money left from.</summary>
public sealed record LoanRecorded(
    long CustomerId,
    decimal Amount,
    decimal BalanceBefore,
    decimal BalanceAfter,
    string PaymentMode,
    string? Description,
    string TransactionDate,
    long LedgerId,
    string LedgerUuid,
    BankPosting Posting);

/// <summary>
/// What one wiped-out debt cost — enough for the screen to say so without re-reading the
/// database.
/// </summary>
/// <remarks>
/// Three numbers tell the whole cost: what the owner asked to be forgiven, what actually
/// was (capped at what the customer still owes), and what remains after.
/// </remarks>
public sealed record WriteOffRecorded(
    long CustomerId,
    decimal Requested,
    decimal Forgiven,
    decimal BalanceBefore,
    decimal BalanceAfter,
    string TransactionDate,
    long LedgerId,
    string LedgerUuid,
    long ExpenseId,
    string ExpenseUuid,
    IReadOnlyList<SaleAllocation> Allocations);

/// <summary>
/// Turns "customer paid X" into the rows that make that true — and writes off the debt that
/// is gone for good.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description>
///   THE BALANCE IS WRITTEN TWICE ON PURPOSE — <c>customers.balance</c> on its own and
///   again inside the ledger row's <c>balance_after</c>, in the same transaction, so the
///   two always agree.
///   </description></item>
///   <item><description>
///   THE LEDGER ROW IS THE BUSINESS RECORD. A failure writing it is not swallowed: a
///   recovery with no ledger row cannot be reversed, reprinted or reconciled.
///   </description></item>
/// </list>
/// </remarks>
public static class RecoveryPosting
{
    /// <summary>
    /// The leftover below which an allocation counts as settled.
    /// </summary>
    public const decimal AllocationFloor = 0.001m;

    /// <summary>
    /// Record money received from a customer: reduce the running balance, write the
    /// ledger, credit the customer's promise when asked to, and post the money to an
    /// account when one is chosen.
    /// </summary>
    /// <remarks>
    /// Runs inside the caller's transaction and returns <c>null</c> when the customer is
    /// missing. Running balance = current balance − received, EXACTLY (the balance is what
    /// the customer still owes).
    /// </remarks>
    public static RecoveryRecorded? Record(DbSession session, RecoveryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var customerId = request.CustomerId;

        // Only the balance is read; a recovery is never refused for any credit limit.
        var customer = session.QuerySingleOrDefault(
            "SELECT balance FROM customers WHERE id = @customerId",
            new { customerId });
        // A missing customer returns null before anything is written, so the caller's transaction
        // has nothing to roll back.
        if (customer is null) return null;

        var createdAt = LedgerPosting.Now(session);
        var balanceBefore = customer.Dec("balance");
        // No cap here: paying 500 on a 300 balance leaves −200, a credit in the customer's favour.
        var balanceAfter = balanceBefore - request.Amount;

        // Both writes land together: two screens would otherwise show two different
        // outstanding figures for the same instant.
        PartyBalance.WriteBalance(session, "customer", customerId, balanceAfter, createdAt);

        // A recovery allocates nothing to individual bills, so the result always carries an empty
        // list.
        var allocations = Array.Empty<SaleAllocation>();
        // A recovery is always in: money coming back to the till, never a cost.
        // The mode follows the money (the caller saw the toggle on the recovery dialog).
        var paymentMode = request.PaymentMode ?? "Cash";
        // The received date, when given, dates the ledger row; created-at is still the moment of
        // entry.
        var transactionDate = LedgerPosting.DatedOn(session, request.ReceivedOn);

        // The ledger amount is negative because money received lowers what the customer owes.
        var ledger = LedgerPosting.Insert(session,
            new LedgerRow("customer", customerId, "Recovery", -request.Amount,
                BalanceAfter: balanceAfter, Description: request.Description,
                TransactionDate: transactionDate,
                CreatedAt: createdAt, CreatedBy: request.UserId,
                PaymentMode: paymentMode));

        // The payment is credited to the customer's promise only when the caller asks.
        var promise = request.SettlesOpenBills
            ? RecoveryPromiseRepository.CreditPaymentIn(session, customerId, request.Amount)
            : null;

        // A recovery booked to an account is a money-in to that account.
        var posting = AccountPosting.PostIfEnabled(session, request.AccountId, paymentMode, request.Amount,
            "in", LegacyDates.TryParse(transactionDate) ?? session.Database.Clock.LocalNow,
            "recovery", ledger.Id, request.Description,
            null, request.UserId);

        // The transaction date is not in this result, unlike the loan and write-off results.
        return new RecoveryRecorded(customerId, request.Amount, balanceBefore, balanceAfter,
            paymentMode, request.Description, ledger.Id, ledger.Uuid, allocations, promise, posting);
    }

    /// <summary>
    /// Money LENT to a customer — the mirror of <see cref="Record"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// GUARDED. A loan that would break the customer's credit limit is refused with the
    /// same wording the bill uses, so the dialog reads the same whether the line comes from
    /// a checkout or a loan.
    /// </para>
    /// <para>
    /// ALWAYS OUT. A loan is money leaving the shop, so when it is paid from an account it
    /// is posted as a money-out of that account.
    /// </para>
    /// </remarks>
    public static LoanRecorded? Lend(DbSession session, LoanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Zero or negative loans are refused outright, unlike write-offs, which quietly return
        // null.
        if (request.Amount <= 0m)
            throw new DomainException("loan_amount_required", "A loan needs an amount.", "amount");

        var customerId = request.CustomerId;
        var customer = session.QuerySingleOrDefault(
            "SELECT name, balance, credit_limit FROM customers WHERE id = @customerId",
            new { customerId })
            ?? throw new DomainException("customer_missing", "That customer no longer exists.");

        var balanceBefore = customer.Dec("balance");
        var balanceAfter = balanceBefore + request.Amount;

        // The check runs on the balance before the loan, with the loan amount passed separately,
        // so the limit is judged against what the customer would owe afterwards.
        var refusal = CreditLimits.Loan(customer.Text("name") ?? "null",
            balanceBefore, customer.Dec("credit_limit"), request.Amount);
        if (refusal is not null)
            throw new DomainException("credit_limit_exceeded", refusal, "amount");

        // DATES: WHEN → "date received" (day precision) → ledger; NOW → "created at"
        // (second precision). See LedgerPosting.DatedOn.
        var now = session.Database.Clock.LocalNow;
        // The lend date falls back to today; created-at is always the present moment, so a
        // back-dated loan still shows when it was keyed in.
        var transactionDate = LegacyDates.ToIso(request.LentOn ?? now);
        var createdAt = LegacyDates.ToIso(now);

        // The new balance is written before the ledger row so both carry the same balanceAfter
        // inside the one transaction.
        PartyBalance.WriteBalance(session, "customer", customerId, balanceAfter, createdAt);

        var paymentMode = request.PaymentMode ?? "Cash";
        var ledger = LedgerPosting.Insert(session,
            new LedgerRow("customer", customerId, "Loan", request.Amount,
                BalanceAfter: balanceAfter, Description: request.Description,
                TransactionDate: transactionDate, CreatedAt: createdAt,
                CreatedBy: request.UserId, PaymentMode: paymentMode));

        // The account posting gets the raw lend date rather than the ISO string, and "out" because
        // the money leaves the shop.
        var posting = AccountPosting.PostIfEnabled(session, request.AccountId, paymentMode,
            request.Amount, "out", request.LentOn ?? now, "loan", ledger.Id,
            request.Description, null, request.UserId);

        return new LoanRecorded(customerId, request.Amount, balanceBefore, balanceAfter,
            paymentMode, request.Description, transactionDate, ledger.Id, ledger.Uuid, posting);
    }

    /// <summary>The reference a wiped-off debt's expense carries.</summary>
    /// <remarks>
    /// Lets a reader open a write-off's expense and find the debt it cleared.
    /// </remarks>
    public const string WriteOffReferenceType = "customer_write_off";

    /// <summary>The description the write-off's expense row carries.</summary>
    /// <param name="customerName">The customer the debt was wiped off for.</param>
    public static string WriteOffExpenseDescription(string customerName) =>
        $"Write-off — {customerName}";

    /// <summary>
    /// Wipe a customer's debt off the ledger and record the cost as an expense — as one
    /// unit.
    /// </summary>
    /// <returns>What was forgiven, or <c>null</c> when there was nothing to do.</returns>
    /// <remarks>
    /// <para>INSIDE THE CALLER'S TRANSACTION, like <see cref="Record"/> — the expense and
    /// the debt clear together or not at all.</para>
    /// <para>Null means nothing to do, not failure: the amount is not positive, the
    /// customer is missing or has no debt.</para>
    /// </remarks>
    public static WriteOffRecorded? WriteOff(DbSession session, WriteOffRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Amount <= 0m) return null;

        var customerId = request.CustomerId;
        var customer = session.QuerySingleOrDefault(
            "SELECT name, balance FROM customers WHERE id = @customerId",
            new { customerId });
        if (customer is null) return null;

        // Only the expense description uses the name, so a nameless customer still gets a readable
        // expense row.
        var customerName = customer.Text("name") ?? "Customer";
        var balanceBefore = customer.Dec("balance");

        var now = session.Database.Clock.LocalNow;
        // Forgiven ON a day, written whenever that was — see LedgerPosting.DatedOn.
        var transactionDate = LegacyDates.ToIso(request.On ?? now);
        var createdAt = LegacyDates.ToIso(now);

        // The balance is the outstanding amount, so the forgiven amount is capped at it:
        // wiping 500 off a 300 debt forgives 300, not −200.
        //
        // The capped amount is what the result reports as forgiven; callers must read that
        // field rather than the amount they asked for, since an overpaid customer's cap is
        // zero.
        var amount = request.Amount > balanceBefore ? balanceBefore : request.Amount;
        // A customer at zero or in credit caps the amount to zero or below, so nothing is written
        // and null comes back.
        if (amount <= 0m) return null;

        var balanceAfter = balanceBefore - amount;

        PartyBalance.WriteBalance(session, "customer", customerId, balanceAfter, createdAt);

        // NO ALLOCATION. Nothing was paid: the balance was forgiven, so no bill may claim a
        // payment. An empty list is the honest answer: no money moved.
        var allocations = Array.Empty<SaleAllocation>();

        // No payment mode is given, because a write-off moves no money and posts nothing to an
        // account.
        var ledger = LedgerPosting.Insert(session,
            new LedgerRow("customer", customerId, "Write-off", -amount,
                BalanceAfter: balanceAfter,
                Description: LedgerDescriptions.WriteOff(request.Reason),
                TransactionDate: transactionDate, CreatedAt: createdAt,
                CreatedBy: request.UserId));

        // THE EXPENSE IS THE LOSS, holding the actual forgiven amount (never the request's,
        // never the pre-cap debt) under the party's own name.
        var expenseId = Expenses.ExpenseRepository.InsertRow(session,
            new Expenses.Expense(
                Id: 0L,
                Category: "Write-off",
                Description: WriteOffExpenseDescription(customerName),
                Amount: amount,
                PaymentMode: "Other",
                ExpenseDate: transactionDate,
                Notes: DartText.IsBlank(request.Reason) ? null : DartText.Trim(request.Reason),
                CreatedBy: request.UserId,
                CreatedAt: createdAt,
                ReferenceId: customerId,
                ReferenceType: WriteOffReferenceType));
        // The insert returns only the numeric id, so the uuid is read back to go into the result.
        var expenseUuid = RowIdentity.For(session, "expenses", expenseId);

        // Requested and Forgiven can differ: asking to forgive 500 against a 300 debt reports 500
        // requested and 300 forgiven.
        return new WriteOffRecorded(customerId, request.Amount, amount,
            balanceBefore, balanceAfter, transactionDate, ledger.Id, ledger.Uuid,
            expenseId, expenseUuid, allocations);
    }
}
