using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Bookings;

/// <summary>
/// A saved booking: its id, uuid, number, total value and the item ids it holds.
/// </summary>
public sealed record BookingCreated(
    long BookingId,
    string BookingUuid,
    string BookingNumber,
    decimal TotalValue,
    IReadOnlyList<long> ItemIds);

/// <summary>
/// A lifting turned the held quantity into a real sale: held before, drawn,
/// held after, the resulting status, the sale, the item ids touched,
/// plus the advance drawn (null when the lifting had none).
/// </summary>
public sealed record BookingLifted(
    long BookingId,
    long LiftingId,
    string LiftingUuid,
    long LiftingNumber,
    decimal HeldBefore,
    decimal Drawn,
    decimal HeldAfter,
    string Status,
    PostedSale Sale,
    IReadOnlyList<long> ItemIdsTouched,
    WrittenLedgerRow? AdvanceUsed = null);

/// <summary>
/// A booking cancelled: the customer, the remaining held amount, the
/// customer's balance afterwards and the ledger row written.
/// </summary>
public sealed record BookingCancelled(
    long BookingId,
    string BookingNumber,
    long CustomerId,
    decimal Held,
    decimal? CustomerBalanceAfter,
    WrittenLedgerRow Ledger);

/// <summary>
/// A lifting reversed: the lifting, the quantity and advance given back,
/// the booking status afterwards and the khata row written.
/// </summary>
public sealed record LiftingReversed(
    long BookingId,
    string BookingNumber,
    IReadOnlyDictionary<string, object?> Lifting,
    IReadOnlyDictionary<long, decimal> QuantityBack,
    decimal AdvanceBack,
    string StatusAfter,
    WrittenLedgerRow Khata);
