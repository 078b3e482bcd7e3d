using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Bookings;

/// <summary>One product line on a booking.</summary>
/// <param name="Id">-1 before insert.</param>
/// <param name="Quantity">What the customer agreed to take.</param>
/// <param name="LiftedQuantity">How much has been delivered so far.</param>
public sealed record BookingItem(
    long Id,
    long BookingId,
    long ProductId,
    string ProductName,
    string UnitType,
    decimal Quantity,
    decimal LiftedQuantity,
    decimal Rate,
    decimal? LooseKgPerBag)
{
    public static BookingItem FromRow(DbRow r) => new(
        r.Long("id"),
        r.Long("booking_id"),
        r.Long("product_id"),
        r.TextOrEmpty("product_name"),
        r.Text("unit_type"),
        r.Dec("quantity"),
        r.Dec("lifted_quantity"),
        r.Dec("rate"),
        r.NullableDec("loose_kg_per_bag"));

    /// <summary>Quantity still to be lifted, in units.</summary>
    public decimal RemainingQuantity => Math.Max(0m, Quantity - LiftedQuantity);

    /// <summary>True once nothing is left to lift (within a ten-thousandth, to ride out rounding).</summary>
    public bool IsFullyLifted => RemainingQuantity < 0.0001m;

    /// <summary>
    /// Uses the full agreed quantity, so this stays fixed as goods are lifted; e.g. 10 units at 250
    /// is 2500 whether 0 or 10 are lifted.
    /// </summary>
    public decimal TotalValue => Quantity * Rate;

    /// <summary>
    /// Over-lifted lines clamp to zero here and never go negative, so they cannot offset other
    /// lines in the booking total.
    /// </summary>
    public decimal RemainingValue => RemainingQuantity * Rate;
}

/// <summary>
/// A forward booking: the customer commits to quantities at agreed rates, pays an advance,
/// and lifts the goods over time.
/// </summary>
public sealed record Booking(
    long Id,
    string BookingNumber,
    long CustomerId,
    string? CustomerName,
    string? CustomerPhone,
    string BookingDate,
    decimal TotalValue,
    decimal AdvanceHeld,
    string Status,
    string? Notes,
    long? CreatedBy,
    string CreatedAt,
    string? UpdatedAt,
    IReadOnlyList<BookingItem> Items)
{
    /// <summary>
    /// Status matching is exact and case-sensitive; any other spelling makes all three flags false.
    /// </summary>
    public bool IsOpen => Status == "Open";

    public bool IsCompleted => Status == "Completed";

    public bool IsCancelled => Status == "Cancelled";

    /// <summary>Value the customer still has to lift at the agreed rates.</summary>
    public decimal RemainingValue => Items.Sum(i => i.RemainingValue);

    /// <summary>Difference between what's still owed and what's in hand. Positive means more cash is due from the customer.</summary>
    public decimal AdvanceShortfall => RemainingValue - AdvanceHeld;

    /// <summary>
    /// Treats any shortfall above 0.009 as underfunded, so a gap under one cent (e.g. 0.005 left
    /// from rounding) does not flag the booking.
    /// </summary>
    public bool IsUnderfunded => AdvanceShortfall > 0.009m;

    public bool IsFullyLifted => Items.All(i => i.IsFullyLifted);

    public DateTime? BookingDateValue => LegacyDates.TryParse(BookingDate);

    /// <summary>Whole days since the booking date.</summary>
    public int AgeInDays(DateTime now) => BookingRules.WholeDays(now - (BookingDateValue ?? now));

    /// <summary>
    /// Items are loaded separately; without them the list is empty, RemainingValue is zero and
    /// IsFullyLifted is true.
    /// </summary>
    public static Booking FromRow(DbRow r, IReadOnlyList<BookingItem>? items = null) => new(
        r.Long("id"),
        r.TextOrEmpty("booking_number"),
        r.Long("customer_id"),
        r.Text("customer_name"),
        r.Text("customer_phone"),
        r.TextOrEmpty("booking_date"),
        r.Dec("total_value"),
        r.Dec("advance_held"),
        r.Text("status") ?? "Open",
        r.Text("notes"),
        r.NullableLong("created_by"),
        r.TextOrEmpty("created_at"),
        r.Text("updated_at"),
        items ?? []);
}
