namespace QuavaRix.Domain.Stock;

/// <summary>
/// A manual stock adjustment. No engine, clock, or UI.
/// </summary>
public sealed record StockAdjustmentRequest(
    long ProductId,
    AdjustType Type,
    decimal Qty,
    string? Notes = null,
    string? BatchNumber = null,
    DateOnly? ExpiryDate = null,
    string? PackSize = null,
    decimal? PurchasePrice = null);
