using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Returns;

/// <summary>One line of a return: a sold item now being brought back.</summary>
/// <param name="RestockAllocations">Per-batch breakdown restocked to, when tracked.</param>
public sealed record SaleReturnItem(
    long Id,
    long SaleReturnId,
    long SaleItemId,
    long ProductId,
    string ProductName,
    long? BatchId,
    string? BatchNumber,
    decimal Quantity,
    string UnitType,
    decimal SalePrice,
    decimal Total,
    IReadOnlyList<Stock.BatchAllocation> RestockAllocations)
{
    /// <summary>
    /// Quantities and prices are read as decimal, so totals keep exact money values. The restock
    /// split is stored as text in one column and parsed here into per-batch allocations.
    /// </summary>
    internal static SaleReturnItem FromRow(DbRow r) => new(
        r.Long("id"),
        r.Long("sale_return_id"),
        r.Long("sale_item_id"),
        r.Long("product_id"),
        r.Text("product_name"),
        r.NullableLong("batch_id"),
        r.Text("batch_number"),
        r.Dec("quantity"),
        r.Text("unit_type"),
        r.Dec("sale_price"),
        r.Dec("total"),
        Stock.BatchAllocations.Parse(r.Text("restock_allocations")));
}

/// <summary>A return/refund record against a sale.</summary>
public sealed record SaleReturn
{
    public long Id { get; init; }
    public string ReturnNumber { get; init; } = string.Empty;
    public long SaleId { get; init; }
    /// <summary>Original invoice number, joined for display.</summary>
    public string? SaleInvoiceNumber { get; init; }
    public long? CustomerId { get; init; }
    public string? CustomerName { get; init; }
    /// <summary>TEXT date as stored.</summary>
    public string ReturnDate { get; init; } = string.Empty;
    public decimal Total { get; init; }

    /// <summary>How the refund was issued.</summary>
    public string RefundMode { get; init; } = "Balance";
    /// <summary>Whether the items' stock was returned to inventory.</summary>
    public bool Restock { get; init; } = true;

    public string? Reason { get; init; }
    public long? CreatedBy { get; init; }
    public string CreatedAt { get; init; } = string.Empty;

    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate Items without a null
    /// check.
    /// </summary>
    public IReadOnlyList<SaleReturnItem> Items { get; init; } = Array.Empty<SaleReturnItem>();

    /// <summary>Parsed <see cref="ReturnDate"/>; null if it can't be read.</summary>
    public DateTime? ReturnDateValue => LegacyDates.TryParse(ReturnDate);

    /// <summary>
    /// A null restock column counts as restocked, matching the property default; any stored value
    /// other than 1 reads as false. The invoice number is read only when the row carries that
    /// joined column, so queries without the join leave it null. Items stay empty unless the caller
    /// passes them, because this row holds only the header.
    /// </summary>
    internal static SaleReturn FromRow(DbRow r, IReadOnlyList<SaleReturnItem>? items = null) => new()
    {
        Id = r.Long("id"),
        ReturnNumber = r.TextOrEmpty("return_number"),
        SaleId = r.Long("sale_id"),
        SaleInvoiceNumber = r.Has("sale_invoice_number") ? r.Text("sale_invoice_number") : null,
        CustomerId = r.NullableLong("customer_id"),
        CustomerName = r.Text("customer_name"),
        ReturnDate = r.TextOrEmpty("return_date"),
        Total = r.Dec("total"),
        RefundMode = RefundModes.FromDb(r.Text("refund_mode")),
        Restock = r.NullableLong("restock") is null or 1,
        Reason = r.Text("reason"),
        CreatedBy = r.NullableLong("created_by"),
        CreatedAt = r.TextOrEmpty("created_at"),
        Items = items ?? Array.Empty<SaleReturnItem>(),
    };
}
