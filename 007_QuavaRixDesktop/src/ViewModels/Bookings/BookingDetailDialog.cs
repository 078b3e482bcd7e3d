using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Bookings;

namespace QuavaRix.Desktop.ViewModels.Bookings;

/// <summary>
/// A booking and its liftings — the screen you take a call on: reserved from where, what has gone out, and
/// what is still due. The one thing it does itself is cancel a booking that has issued nothing; everything
/// else belongs to a lifting, which is issued and returned at the till.
/// </summary>
public sealed class BookingDetailDialog : PageDialog<bool>
{
    public Booking Booking { get; }

    public bool CanCancel { get; }

    /// <summary>Asked of a close, so the page can act on it. <see cref="PageDialog{T}.Result"/> is only ever
    /// "shut", because cancelling is not an answer to a question.</summary>
    public bool CancelRequested { get; private set; }

    public BookingDetailDialog(Booking booking, IReadOnlyList<BookingLifting> liftings, bool canCancel, string symbol)
    {
        Booking = booking;
        CanCancel = canCancel;
        // Every figure is formatted here, once, so the view only binds strings and never needs the
        // currency symbol.
        Tiles = BookingRules.Tiles(booking)
            .Select(t => new KeyValuePair<string, string>(t.Label, Fmt.Money(t.Amount, symbol))).ToList();
        Items = booking.Items.Select(i => new BookedLine(
            i.ProductName, Fmt.Qty(i.Quantity), Fmt.Qty(i.LiftedQuantity), Fmt.Qty(i.RemainingQuantity),
            Fmt.Money(i.Rate, symbol), i.IsFullyLifted)).ToList();
        // A lifting date that does not parse shows as blank rather than failing the whole dialog.
        Liftings = liftings.Select(l => new LiftingLine(
            $"#{l.LiftingNumber}", LegacyDates.TryParse(l.LiftingDate) is { } on ? Fmt.Date(on) : string.Empty,
            Fmt.Money(l.TotalValue, symbol), BookingRules.LiftingSplit(l, symbol),
            string.IsNullOrEmpty(l.ReceivedBy) ? null : l.ReceivedBy)).ToList();
    }

    public override string Title => Booking.BookingNumber;

    public override string Subtitle =>
        BookingRules.WhoLine(Booking) +
        (Booking.BookingDateValue is { } on ? " · " + Fmt.Date(on) : string.Empty) +
        " · " + Booking.Status;

    public override string Icon => "calendar-check";

    /// <summary>
    /// Cancelled is checked before completed, so a booking marked both reads as neutral.
    /// </summary>
    public override string Tone => Booking.IsCancelled ? "neutral" : Booking.IsCompleted ? "success" : "brand";

    public override double Width => 640;

    public IReadOnlyList<KeyValuePair<string, string>> Tiles { get; }

    public IReadOnlyList<BookedLine> Items { get; }

    public IReadOnlyList<LiftingLine> Liftings { get; }

    public bool HasLiftings => Liftings.Count > 0;

    public string NoLiftings
        => "Nothing collected yet. Goods go out through the till, in Booking mode.";

    public string? Notes => string.IsNullOrEmpty(Booking.Notes) ? null : Booking.Notes;

    public override string CancelLabel => "Close";

    /// <summary>
    /// With no submit label the dialog offers only Close, which is how a booking that cannot be
    /// cancelled is shown.
    /// </summary>
    public override string? SubmitLabel => CanCancel ? "Cancel booking" : null;

    public override bool SubmitIsDanger => true;

    public override void Submit()
    {
        // Guards a submit that reaches here without the button, so CancelRequested is never set
        // when cancelling is not allowed.
        if (!CanCancel) return;

        CancelRequested = true;
        // Completes with true only to shut the dialog; the page reads CancelRequested to decide
        // whether to cancel.
        Complete(true);
    }
}
