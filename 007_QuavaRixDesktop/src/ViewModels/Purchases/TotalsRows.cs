namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// One line of a bill's totals.
/// </summary>
/// <param name="Label">The caption, already as printed.</param>
/// <param name="Value">The figure, already formatted.</param>
/// <param name="Tone">An optional override for the value's colour; <c>null</c> leaves the default.</param>
/// <param name="Bold">Whether the row reads stronger than the rest.</param>
/// <param name="DividerBefore">Whether a divider is drawn above the row.</param>
public sealed record TotalLine(
    string  Label,
    string  Value,
    string? Tone          = null,
    bool    Bold          = false,
    bool    DividerBefore = false);

/// <summary>
/// One row of a document's item table — Name, Batch, Expiry, Qty, Rate, Total.
/// </summary>
/// <remarks>
/// Every value is already formatted text, so the view binds it verbatim.
/// </remarks>
public sealed record DetailItem(
    string Name,
    string Batch,
    string Expiry,
    string Qty,
    string UnitPrice,
    string Total);
