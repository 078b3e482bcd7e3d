using System;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Cheques;

/// <summary>
/// A shop settled by cheque, written the way that shop's settling by cash is.
/// </summary>
/// <remarks>
/// The payment goes on the shop's ledger and, where enabled, on the account it landed in; it is
/// not allocated against any bills.
/// </remarks>
internal static class ShopRecoveryEquivalent
{
    /// <summary>
    /// Returns null without writing anything when the amount is zero or negative, so callers must
    /// allow for no shop recovery.
    /// </summary>
    public static ShopRecoveryWrite? Record(
        DbSession session,
        long shopId,
        decimal amount,
        string? description,
        DateTime? paidOn,
        long? userId,
        string? paymentMode = null,
        long? accountId = null)
    {
        if (amount <= 0m)
        {
            return null;
        }

        // The ledger takes an ISO date string, while the account posting below takes the DateTime
        // itself; both use the same fallback clock.
        var date = LegacyDates.ToIso(paidOn ?? session.Database.Clock.LocalNow);

        // The recovery goes on the shop's ledger as a credit, and the posting is handed back
        // whole so the caller can replicate it.
        var ledgered = LedgerPosting.Post(
            session,
            new PostingRequest(
                "shop",
                shopId,
                -amount,
                "Recovery",
                description ?? "Recovery received",
                CreatedBy: userId,
                PaymentMode: paymentMode,
                TransactionDate: date));

        // The allocations are always empty because a shop recovery is never matched against
        // particular bills.
        var allocations = Array.Empty<WholesaleAllocation>();

        // The account entry is linked to the ledger row through its id, and it may be null when
        // account posting does not apply.
        var account = AccountPosting.PostIfEnabled(
            session, accountId, paymentMode, amount, "in",
            paidOn ?? session.Database.Clock.LocalNow, "recovery",
            ledgered.LedgerId, description ?? "Recovery received", null, userId);

        return new ShopRecoveryWrite(shopId, amount, ledgered, allocations, account);
    }
}
