namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Outcome of recording or editing a purchase: its id, invoice number and status, which the
/// caller surfaces in its confirmation.
/// </summary>
public sealed record PurchaseRecorded(long PurchaseId, string InvoiceNumber, string Status);
