/*
 * Holds one line of a sale as an immutable record read from a database row by FromRow, with the
 * loose flag, display quantity and profit all worked out by LooseLine from the stored per-line
 * kg-per-bag value.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Sales;

public sealed record SaleItem(
    long Id, long SaleId, long ProductId, string ProductName,
    decimal Quantity, string UnitType, decimal SalePrice, decimal PurchasePrice,
    decimal Discount, decimal Total,
    long? BatchId, string BatchNumber, string PackSize,
    IReadOnlyList<BatchAllocation> BatchAllocations,
    decimal? LooseKgPerBag)
{
    /// <summary>Slice 4 — обычная или развесная по снимку ед. позиции.</summary>
    public bool IsLoose => LooseLine.IsLoose(LooseKgPerBag);

    public decimal DisplayQuantity => LooseLine.DisplayQuantity(Quantity, LooseKgPerBag);

    /// <summary>
    /// Discount and purchase price go into LooseLine together with LooseKgPerBag.
    /// </summary>
    public decimal Profit => LooseLine.Profit(Quantity, SalePrice, Discount, PurchasePrice, LooseKgPerBag);

    /// <summary>
    /// parentColumn lets the same mapping read rows whose parent id column has another name. If the
    /// row lacks the batch_allocations or loose_kg_per_bag column, the item gets an empty
    /// allocation list or null instead of failing.
    /// </summary>
    internal static SaleItem FromRow(DbRow r, string parentColumn = "sale_id") => new(
        r.Long("id"), r.Long(parentColumn), r.Long("product_id"), r.TextOrEmpty("product_name"),
        r.Dec("quantity"), r.Text("unit_type"), r.Dec("sale_price"), r.Dec("purchase_price"),
        r.Dec("discount"), r.Dec("total"),
        r.NullableLong("batch_id"), r.Text("batch_number"), r.Text("pack_size"),
        r.Has("batch_allocations") ? QuavaRix.Domain.Stock.BatchAllocations.Parse(r.Text("batch_allocations")) : [],
        r.Has("loose_kg_per_bag") ? r.NullableDec("loose_kg_per_bag") : null);
}
