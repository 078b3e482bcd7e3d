using QuavaRix.Domain.Bookings;

namespace QuavaRix.Desktop.ViewModels.Bookings;

/// <summary>
/// One booking as the list draws it, with everything the page would otherwise have to
/// reconstruct on its own.
///
/// <para>
/// A plain data carrier: it holds no state of its own, only what it was built with.
/// Positional construction states the whole shape at the call that builds it.
/// </para>
/// </summary>
/// <param name="Booking">The booking behind this card -- carried so a command can act on it.</param>
/// <param name="Number">The bill number it is known by.</param>
/// <param name="Status">The label the badge shows.</param>
/// <param name="Tone">The badge's tone.</param>
/// <param name="Glyph">The icon the badge wears.</param>
/// <param name="ShortChip">The compact label.</param>
/// <param name="WhoLine">The customer and how to reach them, one line.</param>
/// <param name="Value">The money shown on the card.</param>
/// <param name="Held">When it went on hold.</param>
public sealed record BookingCard(
    Booking Booking, string Number, string Status, string Tone, string Glyph,
    string ShortChip, string WhoLine, string Value, string Held);
