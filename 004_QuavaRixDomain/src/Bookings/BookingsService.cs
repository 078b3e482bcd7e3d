namespace QuavaRix.Domain.Bookings;

/// <summary>One line of a new booking: a customer's ask for a product.</summary>
public sealed record NewBookingLine(
    long ProductId,
    string ProductName,
    string UnitType,
    decimal Quantity,
    decimal Rate,
    decimal? LooseKgPerBag = null);

/// <summary>A new booking as typed on the booking screen.</summary>
public sealed record NewBooking(
    long CustomerId,
    string CustomerName,
    string CustomerPhone,
    decimal AdvanceHeld,
    string Notes,
    IReadOnlyList<NewBookingLine> Lines,
    DateTime? BookingDate = null);
