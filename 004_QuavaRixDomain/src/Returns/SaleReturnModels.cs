namespace QuavaRix.Domain.Returns;

/// <summary>
/// Optional domain-owned shapes that support return orchestration without
/// coupling the Domain layer to UI or Data classes.
/// </summary>
public sealed record SaleReturnDraft(
    string ReturnNumber,
    long SaleId,
    long? CustomerId,
    string CustomerName,
    string ReturnDate,
    string RefundMode,
    bool Restock,
    string Reason,
    IReadOnlyList<SaleReturnLineDraft> Items);

/// <summary>
/// One returned sale line, tied back to its sale item; BatchId is null when the line names no
/// batch, and Total is stored as given rather than computed here.
/// </summary>
public sealed record SaleReturnLineDraft(
    long SaleItemId,
    long ProductId,
    string ProductName,
    long? BatchId,
    string BatchNumber,
    decimal Quantity,
    string UnitType,
    decimal SalePrice,
    decimal Total);
