/*
 * Carries one catalogue row's values between the spreadsheet and the import as an init-only
 * record. The constructor sets defaults for the non-nullable name, unit and minimum quantity, and
 * an object initializer can then override any of them.
 */
using QuavaRix.Core.Numerics;

namespace QuavaRix.Interop.Import;

/// <summary>
/// One catalogue row, in import form: plain values, no id and no audit fields.
/// </summary>
public sealed record ProductImport
{
    public ProductImport()
    {
        Name = string.Empty;
        // A row that sets no unit gets the display text of FormulationUnit.Nos rather than an
        // empty string.
        UnitType = UnitOfMeasureCodec.Display(FormulationUnit.Nos);
        // A row that sets no minimum gets 10, while a row that sets 0 keeps 0.
        MinQuantity = 10m;
    }

    public string Name { get; init; }
    public string? Company { get; init; }
    public long? CategoryId { get; init; }

    /// <summary>
    /// CategoryId and CategoryName are both nullable, and nothing here requires either one or
    /// checks that they agree.
    /// </summary>
    public string? CategoryName { get; init; }

    public string? ProductType { get; init; }
    public string? TechnicalName { get; init; }
    public string? FormulationType { get; init; }
    public string? RegistrationNo { get; init; }
    public string? Barcode { get; init; }
    public string UnitType { get; init; }
    public decimal BagWeightKg { get; init; }
    public decimal Quantity { get; init; }
    public decimal MinQuantity { get; init; }

    public decimal PurchasePrice { get; init; }

    public decimal SalePrice { get; init; }
    public decimal CreditPrice { get; init; }
    public decimal WholesalePrice { get; init; }
    public decimal ParchoonPrice { get; init; }
    public string? BatchNumber { get; init; }
    public DateOnly? ExpiryDate { get; init; }
    public string? Description { get; init; }
}
