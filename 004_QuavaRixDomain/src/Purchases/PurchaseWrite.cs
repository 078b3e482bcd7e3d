using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Everything that has to land together for one completed purchase: the
/// bill and its lines, the stock received for them, the ledger entries,
/// and the bank posting of the payment.
/// </summary>
public sealed record PurchaseWrite(
    long PurchaseId,
    IReadOnlyList<long> ItemIds,
    IReadOnlyList<Receipt> Receipts,
    IReadOnlyList<Posted> Ledger,
    BankPosting BankPosting);
