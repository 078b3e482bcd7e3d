/*
 * Holds the header of a new purchase (supplier, invoice numbers, money totals, payment details and
 * status) together with its line items.
 */
namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Sale and income tax default to zero and are read as percentages unless the caller passes false.
/// </summary>
public sealed record NewPurchase(
    string InvoiceNumber,
    string SupplierInvoiceNo,
    long SupplierId,
    DateTime PurchaseDate,
    decimal Subtotal,
    decimal Discount,
    decimal Tax,
    decimal Total,
    decimal PaidAmount,
    decimal Balance,
    string PaymentMode,
    string Notes,
    string Status,
    IReadOnlyList<NewPurchaseItem> Items,
    decimal SaleTax = 0,
    bool SaleTaxIsPercent = true,
    decimal IncomeTax = 0,
    bool IncomeTaxIsPercent = true);
