using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Wholesale;

/// <summary>How a payment changes one of the shop's old invoices.</summary>
public sealed record SettledDocument(long Id, decimal Applied, decimal BalanceAfter, decimal PaidAfter);

/// <summary>What a shop payment touched, for the UI's receipt + print.</summary>
public sealed record ShopMoneyRecorded(
    string Kind,              // "recovery" | "payment"
    long ShopId,
    decimal Amount,
    long LedgerId,
    string LedgerUuid,
    LedgerKey LedgerKey,
    decimal BalanceAfter,     // the balance after, so the caller never re-reads
    long? LinkedSupplierId,
    IReadOnlyList<SettledDocument> Settled,
    string PaymentMode = "Cash",
    QuavaRix.Domain.Banking.BankPosting? Posting = null)
{
    /// <summary>
    /// These are the only values this code passes as Kind, and they match the strings used when the
    /// record is built.
    /// </summary>
    public const string Recovery = "recovery";
    public const string Payment = "payment";
}
