/*
 * Records money moving between the business and a shop in three steps: it applies a signed delta
 * to the shop balance, inserts a ledger row built from that balance move, then posts to a bank
 * account through AccountPosting. The order matters because the ledger row needs the move's type,
 * id and balance after, and the account posting is keyed by the ledger row's id.
 */
using System.Collections.Immutable;
using QuavaRix.Data;
using QuavaRix.Core;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// Shop <c>Recovery</c> / <c>Payment</c> posting: balance authority + ledger
/// row + returned outcome. A non-positive amount posts nothing and returns null.
/// </summary>
public static class ShopKhataPosting
{
    /// <summary>Customer pays &#8594; shop balance DOWN; the memo is assembled
    /// here, not by the caller.</summary>
    public static ShopMoneyRecorded RecordRecovery(DbSession session, long shopId, decimal amount,
        string? description = null, DateTime? paidOn = null, long? userId = null, string paymentMode = "Cash",
        long? accountId = null)
    {
        // Zero or negative amounts return before anything is read or written.
        if (amount <= 0)
            return null!;

        var created = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        // Without paidOn the ledger date equals the creation timestamp.
        var date = paidOn.HasValue ? LegacyDates.ToIso(paidOn.Value) : created;
        // The delta is negated, so a recovery of 500 passes -500.
        var move = PartyBalance.ApplyDelta(session, "shop", shopId, -amount, created);
        // Neither method settles any invoices, so Settled is always empty.
        var settled = Array.Empty<SettledDocument>();
        var row = LedgerPosting.Insert(session, new LedgerRow(move.Type, move.Id, "Recovery", move.Amount,
            move.BalanceAfter, description ?? "Recovery received", date, created, null, null, userId, paymentMode));
        // The bank posting is direction "in" with source "recovery", and it takes the raw DateTime
        // rather than the ISO string.
        var posting = Banking.AccountPosting.PostIfEnabled(session, accountId, paymentMode, amount, "in",
            paidOn ?? session.Database.Clock.LocalNow, "recovery", row.Id, description ?? "Recovery received", null, userId);
        // The balance after comes from the move, and the linked supplier is looked up after the
        // ledger insert.
        return new ShopMoneyRecorded(
            "recovery", shopId, amount, row.Id, row.Uuid, new LedgerKey(move.Type, move.Id), move.BalanceAfter,
            PartyBalance.LinkedSupplierOfShop(session, shopId), settled, paymentMode, posting);
    }

    /// <summary>We pay a shop &#8594; shop balance UP.</summary>
    public static ShopMoneyRecorded RecordPayment(DbSession session, long shopId, decimal amount,
        string? description = null, DateTime? paidOn = null, long? userId = null, string paymentMode = "Cash",
        long? accountId = null)
    {
        if (amount <= 0)
            return null!;

        var created = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        var date = paidOn.HasValue ? LegacyDates.ToIso(paidOn.Value) : created;
        // The delta has a positive sign here, the reverse of a recovery.
        var move = PartyBalance.ApplyDelta(session, "shop", shopId, amount, created);
        var linked = PartyBalance.LinkedSupplierOfShop(session, shopId);
        var settled = Array.Empty<SettledDocument>();
        var row = LedgerPosting.Insert(session, new LedgerRow(move.Type, move.Id, "Payment", move.Amount, move.BalanceAfter,
            description ?? "Payment made", date, created, null, null, userId, paymentMode));
        // A shop payment posts as "out" with source "shop_payment".
        var posting = Banking.AccountPosting.PostIfEnabled(session, accountId, paymentMode, amount, "out",
            paidOn ?? session.Database.Clock.LocalNow, "shop_payment", row.Id, description ?? "Payment made", null, userId);
        return new ShopMoneyRecorded(
            "payment", shopId, amount, row.Id, row.Uuid, new LedgerKey(move.Type, move.Id), move.BalanceAfter,
            linked, settled, paymentMode, posting);
    }
}
