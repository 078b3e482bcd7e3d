using QuavaRix.Domain.Sales;
namespace QuavaRix.Domain.Bookings;
/// <summary>
/// What came back from lifting a booking: the decision, plus what got
/// recorded if it came through.
/// </summary>
public sealed record LiftResult(
    CheckoutDecision Decision,
    Sales.Sale? Sale,
    BookingLifting? Lifting,
    Booking? Booking,
    PromiseRequest? Promise,
    ChequeToFile? Cheque)
{
    /// <summary>
    /// A lift counts as completed only when a sale was recorded, whatever the decision says.
    /// </summary>
    public bool Completed => Sale is not null;
}
