namespace QuavaRix.Domain.Stock;

/// <summary>What a stock adjustment does to the quantity: add to it, take from it, or set it.</summary>
public enum AdjustType
{
    Add,
    Remove,
    Set,
}
