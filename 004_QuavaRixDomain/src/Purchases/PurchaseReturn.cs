/*
 * Maps database rows into immutable purchase-return records and defines the payload for a new
 * return line. A return's FromRow does not read its own items, so the caller loads the item rows
 * separately, maps each with the item FromRow and passes the list in.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// One stored line of a return, tied to its return by PurchaseReturnId and to a purchase line by
/// PurchaseItemId.
/// </summary>
public sealed record PurchaseReturnItem(
    long Id,
    long PurchaseReturnId,
    long PurchaseItemId,
    long ProductId,
    string ProductName,
    long? BatchId,
    string BatchNumber,
    decimal Quantity,
    string UnitType,
    decimal PurchasePrice,
    decimal Total)
{
    /// <summary>
    /// A missing unit_type falls back to "Nos".
    /// </summary>
    public static PurchaseReturnItem FromRow(DbRow r) => new(
        r.Long("id"),
        r.Long("purchase_return_id"),
        r.Long("purchase_item_id"),
        r.Long("product_id"),
        r.Text("product_name")!,
        r.NullableLong("batch_id"),
        r.Text("batch_number")!,
        r.Dec("quantity"),
        r.Text("unit_type") ?? "Nos",
        r.Dec("purchase_price"),
        r.Dec("total"));
}

public sealed record PurchaseReturn(
    long Id,
    string ReturnNumber,
    long PurchaseId,
    string? PurchaseInvoiceNumber,
    long SupplierId,
    string? SupplierName,
    string ReturnDate,
    decimal Total,
    string? Reason,
    long? CreatedBy,
    string CreatedAt,
    IReadOnlyList<PurchaseReturnItem> Items)
{
    /// <summary>
    /// A null supplier_name falls back to company_name, and omitted items become an empty array, so
    /// Items is never null.
    /// </summary>
    public static PurchaseReturn FromRow(DbRow r, IReadOnlyList<PurchaseReturnItem>? items = null) => new(
        r.Long("id"),
        r.Text("return_number") ?? string.Empty,
        r.Long("purchase_id"),
        r.Text("purchase_invoice_number"),
        r.Long("supplier_id"),
        r.Text("supplier_name") ?? r.Text("company_name"),
        r.TextOrEmpty("return_date"),
        r.Dec("total"),
        r.Text("reason"),
        r.NullableLong("created_by"),
        r.TextOrEmpty("created_at"),
        items ?? Array.Empty<PurchaseReturnItem>());
}

/// <summary>
/// Payload for one line of a new purchase return. Each line carries
/// its own batch_id.
/// </summary>
public sealed record NewPurchaseReturnItem(
    long PurchaseItemId,
    long ProductId,
    string ProductName,
    long? BatchId,
    string BatchNumber,
    decimal Quantity,
    string UnitType,
    decimal PurchasePrice,
    decimal Total);
