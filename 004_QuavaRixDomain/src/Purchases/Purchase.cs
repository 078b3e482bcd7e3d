/*
 * Represents one purchase and its line items as an immutable record, built from a database row by
 * FromRow. The record adds status checks and a parsed form of the purchase date, which is held as
 * text.
 */
namespace QuavaRix.Domain.Purchases;

/// <summary>Master purchase row.
///
/// PostgreSQL notes:
///   purchase_date is stored as TEXT (MM/DD/YYYY) — kept as string here.
///   created_at    is TIMESTAMPTZ — kept as string here.
///   status is TEXT ('Ordered'|'Completed').</summary>
public sealed record Purchase(
    long Id,
    string InvoiceNumber,
    string? SupplierInvoiceNo,
    long SupplierId,
    string? SupplierName,
    string PurchaseDate,      // TEXT MM/DD/YYYY
    decimal Subtotal,
    decimal Discount,
    decimal Tax,
    decimal SaleTax,
    bool SaleTaxIsPercent,
    decimal IncomeTax,
    bool IncomeTaxIsPercent,
    decimal Total,
    decimal PaidAmount,
    decimal Balance,
    string PaymentMode,
    string? Notes,
    string Status,
    long? CreatedBy,
    string CreatedAt,         // TIMESTAMPTZ string
    IReadOnlyList<PurchaseItem>? Items)
{
    /// <summary>
    /// Exact, case-sensitive string comparisons, so a status such as "ordered" or any value other
    /// than the two literals makes both IsOrdered and IsCompleted false.
    /// </summary>
    public bool IsOrdered              => Status == "Ordered";
    public bool IsCompleted            => Status == "Completed";
    // Purchase dates are stored as legacy MM/DD/YYYY strings; parsed with
    // the shared legacy date parser.
    public DateTime? PurchaseDateValue => Core.LegacyDates.TryParse(PurchaseDate);

    /// <summary>
    /// Null text columns fall back to defaults. InvoiceNumber becomes empty, PaymentMode becomes
    /// "Cash", and Status becomes "Completed", so a row with no status reads as completed.
    /// SupplierName uses company_name when supplier_name is null. Omitted or null items become an
    /// empty array, so Items is never null on records built here.
    /// </summary>
    public static Purchase FromRow(Data.DbRow r, IReadOnlyList<PurchaseItem>? items = null) => new(
        Id:                 r.Long("id"),
        InvoiceNumber:      r.Text("invoice_number") ?? string.Empty,
        SupplierInvoiceNo:  r.Text("supplier_invoice_no"),
        SupplierId:         r.Long("supplier_id"),
        SupplierName:       r.Text("supplier_name") ?? r.Text("company_name"),
        PurchaseDate:       r.TextOrEmpty("purchase_date"),
        Subtotal:           r.Dec("subtotal"),
        Discount:           r.Dec("discount"),
        Tax:                r.Dec("tax"),
        SaleTax:            r.Dec("sale_tax"),
        SaleTaxIsPercent:   r.Bool("sale_tax_is_percent"),
        IncomeTax:          r.Dec("income_tax"),
        IncomeTaxIsPercent: r.Bool("income_tax_is_percent"),
        Total:              r.Dec("total"),
        PaidAmount:         r.Dec("paid_amount"),
        Balance:            r.Dec("balance"),
        PaymentMode:        r.Text("payment_mode") ?? "Cash",
        Notes:              r.Text("notes"),
        Status:             r.Text("status") ?? "Completed",
        CreatedBy:          r.NullableLong("created_by"),
        CreatedAt:          r.TextOrEmpty("created_at"),
        Items:              items ?? Array.Empty<PurchaseItem>());
}
