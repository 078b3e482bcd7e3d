/*
 * Turns one supplier_payments row into an immutable SupplierPayment record through FromRow.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Purchases;

/// <summary>A supplier payment as read from its <c>supplier_payments</c> row.</summary>
public sealed record SupplierPayment(
    long Id, long SupplierId, long? PurchaseId, decimal Amount, string PaymentMode, string PaymentDate,
    string? Notes, long? CreatedBy, string CreatedAt)
{
    /// <summary>
    /// A null payment_mode defaults to "Cash", while purchase_id, notes and created_by keep their
    /// nulls.
    /// </summary>
    public static SupplierPayment FromRow(DbRow r) => new(
        r.Long("id"), r.Long("supplier_id"), r.NullableLong("purchase_id"), r.Dec("amount"),
        r.Text("payment_mode") ?? "Cash", r.TextOrEmpty("payment_date"), r.Text("notes"),
        r.NullableLong("created_by"), r.TextOrEmpty("created_at"));
}
