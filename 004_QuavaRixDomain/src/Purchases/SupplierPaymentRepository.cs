using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Purchases;

/// <summary>One implicit application: this much off one purchase bill, leaving this balance.</summary>
/// <param name="PurchaseId">The bill the advance was matched against.</param>
/// <param name="Applied">How much of the advance this one bill absorbed.</param>
/// <param name="BalanceAfter">That bill's outstanding balance after the match.</param>
/// <param name="PaidAfter">That bill's amount paid after the match.</param>
public sealed record PurchaseAllocation(long PurchaseId, decimal Applied, decimal BalanceAfter, decimal PaidAfter);

/// <summary>The committed result of recording a supplier payment.</summary>
public sealed record SupplierPaymentWrite(
    long PaymentId,
    decimal Amount,
    Posted Ledger,
    IReadOnlyList<PurchaseAllocation> Allocations,
    BankPosting BankPosting);

/// <summary>
/// Records and lists payments made to suppliers.
/// </summary>
public static class SupplierPaymentRepository
{
    /// <summary>
    /// Returns null, writing nothing, when the supplier does not exist; otherwise posts the ledger
    /// entry, logs the payment and may post a bank movement.
    /// </summary>
    public static SupplierPaymentWrite? AddPayment(
        DbSession session, long supplierId, decimal amount, string? description, long userId, DateTime? paidOn = null,
        string paymentMode = "Cash", long? accountId = null)
    {
        if (!PurchaseRepository.SupplierExists(session, supplierId))
        {
            return null;
        }

        var localNow = session.Database.Clock.LocalNow;
        var on = (paidOn ?? localNow).ToIso();
        // The stored created_at comes from the ledger clock, while the payment date comes from the
        // session's local time.
        var now = LedgerPosting.Now(session);
        // A payment lowers the amount owed, so it is posted to the supplier account as a negative
        // signed delta; a negative (advance) payment therefore raises it.
        var posted = LedgerPosting.Post(session, new PostingRequest(
            "supplier", supplierId, -amount, "Payment", description, TransactionDate: on, CreatedBy: userId));
        // No purchase allocations are made here, so the result always carries an empty list.
        var allocations = Array.Empty<PurchaseAllocation>();

        // The amount is stored with its sign, so an advance logs as a negative row.
        var paymentId = session.Insert(
            """
            INSERT INTO supplier_payments (supplier_id, amount, payment_mode, payment_date, notes, created_by, created_at)
            VALUES (@supplierId, @amount, @paymentMode, @on, @description, @userId, @now)
            """,
            new { supplierId, amount = amount.ToReal(), paymentMode, on, description, userId, now });
        RowIdentity.For(session, "supplier_payments", paymentId);
        // The bank movement takes the absolute amount and carries the sign as direction: -500
        // becomes 500 "in", 500 becomes 500 "out".
        var bankPosting = AccountPosting.PostIfEnabled(
            session, accountId, paymentMode, Math.Abs(amount),
            amount < 0m ? "in" : "out", paidOn ?? localNow, "supplier_payment", paymentId, description, null, userId);
        return new SupplierPaymentWrite(paymentId, amount, posted, allocations, bankPosting);
    }

    /// <summary>The payment log for a supplier, newest first.</summary>
    public static IReadOnlyList<SupplierPayment> For(DbSession session, long supplierId) => session.Query(
        "SELECT * FROM supplier_payments WHERE supplier_id = @supplierId ORDER BY payment_date DESC, id DESC", new { supplierId })
        .Select(SupplierPayment.FromRow).ToList();
}
