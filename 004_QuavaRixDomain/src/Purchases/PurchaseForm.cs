using System;
using System.Collections.Generic;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// The whole Purchase screen's state. The rows travel as
/// PurchaseFormLine, which carries each row's cost.
/// </summary>
/// <param name="SupplierId">The chosen supplier, or null when none is
/// chosen yet.</param>
/// <param name="Type">The kind of purchase.</param>
/// <param name="PurchaseDate">The date entered.</param>
/// <param name="Lines">The purchased rows, in grid order.</param>
/// <param name="PaymentMode">The mode text — "Cash" by default.</param>
/// <param name="ChosenAccountId">The account a non-cash mode draws
/// on, or null.</param>
/// <param name="TypedPaid">The paid figure.</param>
/// <param name="InvoiceNumber">The receipt number, or null.</param>
/// <param name="SupplierInvoiceNo">The supplier's own reference, or
/// null.</param>
/// <param name="Notes">The notes, or null.</param>
/// <param name="PaidTyped">Whether the paid figure was typed by the
/// operator.</param>
public sealed record PurchaseForm(
    long? SupplierId,
    PurchaseType Type,
    DateTime PurchaseDate,
    IReadOnlyList<PurchaseFormLine> Lines,
    string PaymentMode = "Cash",
    long? ChosenAccountId = null,
    decimal TypedPaid = 0m,
    string? InvoiceNumber = null,
    string? SupplierInvoiceNo = null,
    string? Notes = null,
    bool PaidTyped = false);
