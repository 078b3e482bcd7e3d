namespace QuavaRix.Domain.Purchases;

/// <summary>How a purchase is paid; the desktop's cards call them Paid, Due and Advance.</summary>
public enum PurchaseType
{
    Cash,
    Paid = Cash,
    Credit,
    Due = Credit,
    AdvanceBooking,
    Advance = AdvanceBooking,
}
