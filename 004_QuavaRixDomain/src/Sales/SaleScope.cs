namespace QuavaRix.Domain.Sales;

/// <summary>Which bills a sale history reads: retail sales, wholesale bills, or both.</summary>
public enum SaleScope
{
    Retail,
    Wholesale,
    Both,
}
