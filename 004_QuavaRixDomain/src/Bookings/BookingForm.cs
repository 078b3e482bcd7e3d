using QuavaRix.Domain.Cheques;
namespace QuavaRix.Domain.Bookings;
/// <summary>Everything the create-booking screen hands over.</summary>
public sealed record BookingForm(
    long? CustomerId,
    IReadOnlyList<BookingFormLine> Lines,
    decimal Advance,
    string PaymentMode = "Cash",
    long? ChosenAccountId = null,
    string? Notes = null,
    ChequeDetailsInput? Cheque = null);
#if SECOND_COPY // second copy of BookingTaken, built from Bookings/BookingService.cs
/// <summary>
/// The outcome of taking a booking: the booking itself, the advance entry,
/// and - when the sale was 'cheque' - the filed cheque.
/// </summary>
public sealed record BookingTaken(
    Booking Booking,
    Recovery.RecoveryRecorded Advance,
    Cheques.ChequeFiled? Cheque = null);
#endif
