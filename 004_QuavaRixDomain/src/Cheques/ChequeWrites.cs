using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Cheques;

/// <summary>A cheque was filed.</summary>
/// <param name="ChequeId">Row id.</param>
/// <param name="ChequeUuid">Identity.</param>
public sealed record ChequeFiled(long ChequeId, string ChequeUuid);

/// <summary>
/// The new leg of one wholesale allocation (cheques.md): <paramref name="BillId"/>'s standing after the write.
/// </summary>
/// <param name="BillId">The settled bill.</param>
/// <param name="Applied">Positive.</param>
/// <param name="BalanceAfter">Its unified balance after.</param>
/// <param name="PaidAfter">Its paid amount after.</param>
public sealed record WholesaleAllocation(long BillId, decimal Applied, decimal BalanceAfter, decimal PaidAfter);

/// <summary>
/// The flow's shop write (cheques.md), precomputed by the caller and handed to the status change: the counted
/// recovery's money and allocations, and the ledger it was posted to.
/// </summary>
/// <param name="ShopId">The shop.</param>
/// <param name="Amount">Positive (The amount).</param>
/// <param name="Ledger">posted_ledger_id (the shopkeeper's account).</param>
/// <param name="Allocations">The wholesale_sales settled, each with its new standing (balance + paid).</param>
/// <param name="Posting">The account's <see cref="BankPosting"/> when an account received the money;
/// <c>null</c> otherwise.</param>
public sealed record ShopRecoveryWrite(long ShopId, decimal Amount, Posted Ledger,
    IReadOnlyList<WholesaleAllocation> Allocations, BankPosting? Posting = null);
