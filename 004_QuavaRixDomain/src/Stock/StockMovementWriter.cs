/*
 * Defines the row shapes for stock movements: a read model mapped from a database row, an insert
 * model, and the id and UUID handed back once a movement is recorded.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Stock;

public sealed record StockMovement(
    long Id, long ProductId, long? BatchId, string? BatchNumber, string MovementType,
    decimal Quantity, decimal BalanceAfter, long? ReferenceId, string? ReferenceType,
    string? Notes, string? CreatedByName, string CreatedAt)
{
    /// <summary>
    /// Zero quantity counts as not inbound.
    /// </summary>
    public bool IsIn => Quantity > 0;

    /// <summary>
    /// The two non-nullable text columns are read with TextOrEmpty, so the record's non-null
    /// strings hold.
    /// </summary>
    internal static StockMovement FromRow(DbRow r) => new(
        r.Long("id"), r.Long("product_id"), r.NullableLong("batch_id"), r.Text("batch_number"),
        r.TextOrEmpty("movement_type"), r.Dec("quantity"), r.Dec("balance_after"),
        r.NullableLong("reference_id"), r.Text("reference_type"), r.Text("notes"),
        r.Text("created_by_name"), r.TextOrEmpty("created_at"));
}

public sealed record NewStockMovement(
    long ProductId, long? BatchId, string MovementType, decimal Quantity, decimal BalanceAfter,
    long? ReferenceId, string? ReferenceType, string? Notes, long? CreatedBy, string CreatedAt);

public sealed record RecordedMovement(long Id, string Uuid);
