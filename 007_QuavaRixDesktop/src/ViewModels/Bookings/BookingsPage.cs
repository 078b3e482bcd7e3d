namespace QuavaRix.Desktop.ViewModels.Bookings;

/// <param name="Item">The stock the line covers.</param>
/// <param name="Booked">The promised quantity.</param>
/// <param name="Collected">What has been delivered already.</param>
/// <param name="Left">What still has to be delivered.</param>
/// <param name="Rate">The rate locked when the booking was taken.</param>
/// <param name="Done">True once nothing is left for this line.</param>
public sealed record BookedLine(
    string Item,
    string Booked,
    string Collected,
    string Left,
    string Rate,
    bool Done);

/// <param name="Number">The code a lifting is quoted by at the godown.</param>
/// <param name="Date">The business date.</param>
/// <param name="Value">What the collection totalled.</param>
/// <param name="Split">How it was paid.</param>
/// <param name="ReceivedBy">Who signed for it.</param>
public sealed record LiftingLine(
    string Number,
    string Date,
    string Value,
    string Split,
    string ReceivedBy);
