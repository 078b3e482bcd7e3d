/*
 * Stock change results: a deduction's batch allocations, which can be rendered as JSON, or a
 * restoration's restored amount, each with the new total.
 */
namespace QuavaRix.Domain.Stock;

public sealed record Deduction(long? BatchId, string? BatchNumber, IReadOnlyList<BatchAllocation> Allocations, decimal NewTotal)
{
    public string AllocationsJson => BatchAllocations.ToJson(Allocations);
}

public sealed record Restoration(decimal Restored, decimal NewTotal);
