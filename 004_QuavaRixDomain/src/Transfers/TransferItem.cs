/*
 * Holds one stock-transfer line read from a database row, deriving its shortfall and sent value
 * from quantities and unit cost.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.Transfers;

public sealed record TransferItem(
    long Id, long TransferId,
    long ProductId, string ProductName,
    long? FromBatchId, string? BatchNumber, string? ExpiryDate,
    decimal UnitCost, string? UnitType, string? PackSize,
    decimal QtySent, decimal? QtyReceived, long? ToBatchId,
    string? DiscrepancyNote)
{
    /// <summary>
    /// Zero until a received quantity exists; sent 10, received 7 gives 3, and over-receipt gives a
    /// negative value.
    /// </summary>
    public decimal Shortage => QtyReceived is { } r ? QtySent - r : 0;
    public decimal ValueSent => QtySent * UnitCost;

    /// <summary>
    /// A missing product name falls back to "Item" plus the product id.
    /// </summary>
    internal static TransferItem FromRow(DbRow r) => new(
        r.Long("id"), r.Long("transfer_id"),
        r.Long("product_id"), r.Text("product_name") ?? $"Item {r.Long("product_id")}",
        r.NullableLong("from_batch_id"), r.Text("batch_number"), r.Text("expiry_date"),
        r.Dec("unit_cost"), r.Text("unit_type"), r.Text("pack_size"),
        r.Dec("qty_sent"), r.NullableDec("qty_received"), r.NullableLong("to_batch_id"),
        r.Text("discrepancy_note"));
}
