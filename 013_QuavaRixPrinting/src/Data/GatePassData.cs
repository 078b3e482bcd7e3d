using QuavaRix.Domain.Bookings;
using QuavaRix.Printing.Receipts;

namespace QuavaRix.Printing.Data;

/// <summary>
/// Everything a booking gate pass needs, gathered once: the booking, the lifting's number and
/// lines, who received it and the date it went out.
/// </summary>
public sealed record GatePassData(
    Booking Booking,
    long LiftingNumber,
    IReadOnlyList<GatePassLine> Lines,
    string? ReceivedBy,
    DateTime Date);
