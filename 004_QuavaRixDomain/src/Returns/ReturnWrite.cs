/*
 * Records carry the results of posting and of cancelling a return: ids, the lines affected, the
 * optional ledger row, and the related party and expense ids. Cancelled lines pair the batch
 * allocations taken back with an optional stock movement.
 */
using System.Collections.Generic;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Returns;

/// <summary>The outcome of processing one return.</summary>
public sealed record PostedReturn(
    ReturnBook Book,
    long ReturnId,
    string ReturnUuid,
    long SaleId,
    decimal Total,
    IReadOnlyList<RestockedLine> Lines,
    WrittenLedgerRow? Ledger,
    long? ExpenseId,
    long? PartyId)
{
    /// <summary>
    /// Not a positional parameter, so it is false unless set in an object initializer.
    /// </summary>
    public bool SupplierParty { get; init; }
}

/// <summary>One reversed line: its restock movement and the allocations un-restocked.</summary>
public sealed record CancelledLine(
    long ReturnItemId,
    long ProductId,
    IReadOnlyList<BatchAllocation> Removed,
    RecordedMovement? Movement);

/// <summary>The outcome of cancelling a return.</summary>
public sealed record CancelledReturn(
    ReturnBook Book,
    long ReturnId,
    string ReturnUuid,
    string? ReturnNumber,
    long SaleId,
    IReadOnlyList<CancelledLine> Lines,
    WrittenLedgerRow? Ledger,
    IReadOnlyList<long> RemovedExpenseIds,
    long? PartyId)
{
    public bool SupplierParty { get; init; }
    /// <summary>
    /// Defaults to a new empty header dictionary and empty item and expense lists per instance, so
    /// Snapshots is non-null when left unset.
    /// </summary>
    internal ReturnSnapshots Snapshots { get; init; } = new(
        new System.Collections.Generic.Dictionary<string, object?>(),
        System.Array.Empty<System.Collections.Generic.Dictionary<string, object?>>(),
        System.Array.Empty<System.Collections.Generic.Dictionary<string, object?>>());
}

/// <summary>
/// Each header, item or expense row is stored as a name-to-value dictionary whose values may be
/// null.
/// </summary>
internal sealed record ReturnSnapshots(
    System.Collections.Generic.Dictionary<string, object?> Header,
    IReadOnlyList<System.Collections.Generic.Dictionary<string, object?>> Items,
    IReadOnlyList<System.Collections.Generic.Dictionary<string, object?>> Expenses);
