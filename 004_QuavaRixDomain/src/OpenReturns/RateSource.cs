namespace QuavaRix.Domain.OpenReturns;

/// <summary>Where an open return line's default rate came from.</summary>
public enum RateSource
{
    LastSale,
    WholesalePrice,
    SalePrice,
}
