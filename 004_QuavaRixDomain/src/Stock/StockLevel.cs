namespace QuavaRix.Domain.Stock;

/// <summary>A product's stock chip: out of stock, low, or fine.</summary>
public enum StockLevel
{
    Ok,
    Low,
    Out,
}
