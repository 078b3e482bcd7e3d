using QuavaRix.Core;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// The caller-supplied fields of a new batch. Stateless: no engine, no clock.
/// </summary>
public sealed record NewProductBatch
{
    public required long ProductId { get; init; }

    /// <summary>
    /// Defaults to DEFAULT when the caller gives no batch number, so FindByBatchNumber can still
    /// match such batches by that value.
    /// </summary>
    public string BatchNumber { get; init; } = "DEFAULT";

    /// <summary>
    /// Null means no expiry; such batches never appear in the expiring or expired reports.
    /// </summary>
    public DateOnly? ExpiryDate { get; init; }

    public decimal Quantity { get; init; }

    public decimal PurchasePrice { get; init; }

    /// <summary>Defaults to <c>Nos</c>.</summary>
    public string UnitType { get; init; } = "Nos";

    public string? PackSize { get; init; }

    public long? SupplierId { get; init; }

    public long? PurchaseId { get; init; }

    public string? Notes { get; init; }

    /// <summary>Defaults to true (stored as 1).</summary>
    public bool IsActive { get; init; } = true;
}
