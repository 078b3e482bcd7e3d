namespace QuavaRix.Domain.Bookings;

/// <summary>
/// One line of a booking as the booking form KEEPS it: the product, the quantity taken,
/// the rate locked at booking time, and — when the product is sold in bags — how many kilograms go in a bag, so a
/// loose kilogram can be lifted against it later.
/// <para/>
/// <see cref="LooseKgPerBag"/> is NULL for a product that is not measured in bags.
/// </summary>
public sealed record BookingFormLine(long ProductId, decimal Quantity, decimal Rate, decimal? LooseKgPerBag = null);
