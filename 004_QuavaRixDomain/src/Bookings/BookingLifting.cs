/*
 * Holds one booking_liftings row as an immutable record filled by FromRow. OnKhata is derived as
 * the part of the lifting value not covered by the advance, with a floor of zero: a total value of
 * 500 with 800 paid from the advance gives 0, not -300.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.Bookings;

/// <summary>One lifting taken off a booking (<c>booking_liftings</c>), read from its row.</summary>
public sealed record BookingLifting(
    long Id,
    long BookingId,
    long? SaleId,
    long LiftingNumber,
    string LiftingDate,
    decimal TotalValue,
    decimal PaidFromAdvance,
    string ReceivedBy,
    string Notes,
    long? CreatedBy,
    string CreatedAt)
{
    /// <summary>This lifting's part the customer owes later.</summary>
    public decimal OnKhata => Math.Max(0m, TotalValue - PaidFromAdvance);

    /// <summary>
    /// Of the long columns, only lifting_number is read with a second argument, 1.
    /// </summary>
    public static BookingLifting FromRow(DbRow r) => new(
        Id: r.Long("id"),
        BookingId: r.Long("booking_id"),
        SaleId: r.NullableLong("sale_id"),
        LiftingNumber: r.Long("lifting_number", 1),
        LiftingDate: r.TextOrEmpty("lifting_date"),
        TotalValue: r.Dec("total_value"),
        PaidFromAdvance: r.Dec("paid_from_advance"),
        ReceivedBy: r.Text("received_by"),
        Notes: r.Text("notes"),
        CreatedBy: r.NullableLong("created_by"),
        CreatedAt: r.TextOrEmpty("created_at"));
}
