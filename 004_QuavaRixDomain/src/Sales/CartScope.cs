namespace QuavaRix.Domain.Sales;

/// <summary>Which counter a cart prices for: the retail POS (the desktop calls it the calculator) or the wholesale till.</summary>
public enum CartScope
{
    Retail,
    Calculator = Retail,
    Wholesale,
}
