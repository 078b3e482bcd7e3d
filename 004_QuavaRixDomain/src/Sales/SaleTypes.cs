namespace QuavaRix.Domain.Sales;

/// <summary>The fixed vocabulary of a sale's settlement.</summary>
public static class SaleTypes
{
    public const string Credit = "Credit";
    public const string Partial = "Partial";
    public const string Cash = "Cash";
    /// <summary>
    /// Wholesale is a valid settlement value but is left out of Till, so the counter never offers
    /// it.
    /// </summary>
    public const string Wholesale = "Wholesale";

    /// <summary>The three choices the till offers.</summary>
    public static readonly IReadOnlyList<string> Till = [Credit, Partial, Cash];
}
