namespace QuavaRix.Domain.Stock;

/// <summary>One batch's share of a <see cref="Deduction"/>.</summary>
public readonly record struct BatchAllocation(long BatchId, decimal Qty);
