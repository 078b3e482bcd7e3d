namespace QuavaRix.Domain.Ledger;

/// <summary>
/// Renders a stock quantity for a statement line (quantity, unit, pack size, bag kg);
/// <see cref="QuavaRix.Domain.Stock.StockText.Stock"/> is the default.
/// </summary>
public delegate string StockLabel(decimal quantity, string unitType, string? packSize, decimal? bagWeightKg);
