namespace QuavaRix.Domain.Returns;

/// <summary>Which screen a return was opened from: Sale History, or the wholesale bills.</summary>
public enum ReturnEntryPoint
{
    SaleHistory,
    WholesaleBills,
    Wholesale = WholesaleBills,
}
