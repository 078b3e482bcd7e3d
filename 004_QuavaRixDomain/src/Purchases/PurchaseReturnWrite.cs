/*
 * Records carrying purchase-return data: the input for a new return and its items, the ids, total
 * and ledger postings from writing one, and the header, item rows, restored entries, movements and
 * postings from cancelling one.
 */
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Total falls back to 0m when the caller omits it.
/// </summary>
public sealed record NewPurchaseReturn(
    string ReturnNumber, long PurchaseId, long SupplierId, DateTime ReturnDate,
    string Reason, IReadOnlyList<NewPurchaseReturnItem> Items, decimal Total = 0m);

public sealed record PurchaseReturnWrite(
    long ReturnId, long PurchaseId, decimal TotalValue,
    IReadOnlyList<long> ItemIds, IReadOnlyList<long> MovementIds,
    IReadOnlyList<Posted> Ledger);

/// <summary>
/// Header and each item row are string-keyed dictionaries whose values are untyped objects.
/// </summary>
public sealed record PurchaseReturnCancel(
    long ReturnId, long PurchaseId, long SupplierId,
    Dictionary<string, object> Header, IReadOnlyList<Dictionary<string, object>> Items,
    IReadOnlyList<object> Restored, IReadOnlyList<long> MovementIds,
    IReadOnlyList<Posted> Ledger);

/// <summary>A purchase line that may still be given back, plus what has already been returned
/// against it.</summary>
public sealed record ReturnableLine(
    PurchaseItem Item, decimal AlreadyReturned, decimal Remaining,
    decimal LandedPrice, bool IsAdjusted);
