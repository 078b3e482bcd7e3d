/*
 * Immutable record pairing one return item and product with its destination batch allocations,
 * created batch ids and recorded movement.
 */
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Returns;

public sealed record RestockedLine(
    long ReturnItemId,
    long ProductId,
    IReadOnlyList<BatchAllocation> Destinations,
    IReadOnlyList<long> CreatedBatchIds,
    RecordedMovement Movement);
