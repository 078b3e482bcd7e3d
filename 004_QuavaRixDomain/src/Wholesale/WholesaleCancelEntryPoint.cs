namespace QuavaRix.Domain.Wholesale;

/// <summary>Which screen cancels a wholesale bill: the bills screen's own button, or Sale History.</summary>
public enum WholesaleCancelEntryPoint
{
    WholesaleBills,
    Button = WholesaleBills,
    SaleHistory,
}
