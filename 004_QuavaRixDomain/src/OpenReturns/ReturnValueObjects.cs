using QuavaRix.Core;

namespace QuavaRix.Domain.OpenReturns;

// A batch that can be linked to a returned line (feeds the batch picker).
// Label: `{Batch} · exp {Expiry}` + "(expired)" suffix + " · {qty} in stock".
public sealed record ReturnBatch(long Id, string BatchNumber, string ExpiryDate, decimal Quantity, decimal PurchasePrice, bool IsExpired)
{
    /// <summary>
    /// ExpiryDate is cut to its first 10 characters and omitted when empty; IsExpired is shown as
    /// given, not worked out from the date.
    /// </summary>
    public string Label =>
        $"{BatchNumber}{(!string.IsNullOrEmpty(ExpiryDate) ? " · exp " + (ExpiryDate.Length >= 10 ? ExpiryDate[..10] : ExpiryDate) : string.Empty)}{(IsExpired ? " (expired)" : string.Empty)} · {LegacyFormatters.Qty(Quantity)} in stock";
}

// Draft for the new-invoice open-return. `Total` = Quantity*Rate rounded to 2
// (Round(x,2,AwayFromZero)).
public sealed record OpenReturnLineDraft(long ProductId, decimal Quantity, decimal Rate, long? BatchId = null)
{
    /// <summary>
    /// Rounds each line on its own before summing, so a draft total is the sum of rounded lines;
    /// e.g. 3 × 0.335 = 1.005 becomes 1.01, since AwayFromZero sends midpoints up rather than to
    /// even.
    /// </summary>
    public decimal Total => Math.Round(Quantity * Rate, 2, MidpointRounding.AwayFromZero);
    public string? ProductName { get; init; }
}

public sealed record OpenReturnDraft(long? CustomerId, IReadOnlyList<OpenReturnLineDraft> Lines, string Mode, bool Restock, string? Reason)
{
    /// <summary>
    /// An empty Lines list gives a total of zero.
    /// </summary>
    public decimal Total => Lines.Sum(l => l.Total);
}

#if SECOND_COPY // second copy of OpenReturnLine, built from OpenReturns/OpenReturnLine.cs
// A line of a pending new-invoice open-return, carrying the display
// fields (name / unit / cost / batch number) needed for printing.
public sealed record OpenReturnLine(long ProductId, string? ProductName, string? UnitType, decimal Quantity, decimal Rate, decimal Total, long? BatchId, string? BatchNumber, decimal Cost, bool CreatedBatch);
#endif
