using QuavaRix.Data;

namespace QuavaRix.Domain.Sales;

/// <summary>One cart line of a parked transaction.</summary>
public sealed record ParkedLine(
    long? ProductId,
    long? BatchId,
    string? BatchNumber,
    string? PackSize,
    string? UnitType,
    decimal? Quantity,
    decimal? SalePrice,
    decimal? Discount,
    decimal? LooseKgPerBag);
