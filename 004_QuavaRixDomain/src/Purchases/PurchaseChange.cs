using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Resulting movements of stock and ledger postings after a purchase
/// changes state, so the caller can push the same rows to the cloud as
/// part of its own outbox batch. Mirrors Dart's Sales.PurchaseChange.
/// </summary>
public sealed record PurchaseChange(
    long PurchaseId,
    IReadOnlyList<long> MovementIds,
    IReadOnlyList<Posted> Ledger,
    IReadOnlyList<Receipt> Receipts);
