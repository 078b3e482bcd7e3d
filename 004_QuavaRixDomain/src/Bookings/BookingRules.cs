using QuavaRix.Core;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Bookings;

/// <summary>
/// The small brain of the bookings screen.
///
/// Stateless by design. The screen keeps the list in its own fields and
/// lets the database filter it; tests pin the behaviour through this type
/// alone, and the WORDING is pinned in the tests rather than being free to
/// drift.
/// </summary>
public static class BookingRules
{
    /// <summary>
    /// An old booking gets a visible age after this many days.
    /// </summary>
    public const int AgeShownAfterDays = 30;

    /// <summary>
    /// What the screen opens on.
    /// </summary>
    public const string DefaultStatusFilter = "Open";

    /// <summary>
    /// Shown when a booking has no liftings yet.
    /// </summary>
    public const string NoLiftings = "Nothing collected yet. Goods go out through the till, in Booking mode.";

    /// <summary>
    /// Shown when bookings are switched on and the user may manage them.
    /// </summary>
    public static bool ScreenShown(ShopSettings settings, UserAccount? user, Permissions permissions)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(permissions);
        // Both conditions must hold: with bookings switched off the screen stays hidden even from
        // someone allowed to manage them.
        return settings.BookingsEnabled && permissions.Can(user, AppAction.ManageBookings);
    }

    /// <summary>
    /// Whole days, truncating a partial day.
    /// </summary>
    public static int WholeDays(TimeSpan span) => (int)span.TotalDays;

    /// <summary>
    /// The booking number, then the name, case-insensitively.
    /// The name is optional. An empty query matches everything.
    /// </summary>
    public static IReadOnlyList<Booking> Filter(IEnumerable<Booking> bookings, string? query)
    {
        ArgumentNullException.ThrowIfNull(bookings);
        var q = DartText.Trim(query);
        // An empty or blank query returns a copy of every booking, in the order given.
        if (q.Length == 0) return bookings.ToList();
        // One culture rule for every name match.
        var lower = q.ToLowerInvariant();
        // Both sides are lowered with the invariant culture and compared ordinally, so the result
        // does not shift with the device's culture.
        return bookings
            .Where(b => b.BookingNumber.ToLowerInvariant().Contains(lower, StringComparison.Ordinal) ||
                        (b.CustomerName ?? string.Empty).ToLowerInvariant().Contains(lower, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// What is waiting, as one line for the bar above the list. Null when
    /// nothing is, so a caller can keep no box at all.
    /// The age is only said when it is at least a day — "0 days" reads
    /// as nothing waiting at all.
    /// </summary>
    public static string? PendingBanner(PendingBookings pending)
    {
        ArgumentNullException.ThrowIfNull(pending);
        if (pending.Count == 0) return null;
        // With exactly one booking the noun stays singular: "1 booking waiting", otherwise "3
        // bookings waiting".
        var line = $"{pending.Count} booking{(pending.Count == 1 ? string.Empty : "s")} waiting · {LegacyFormatters.Qty(pending.Quantity)} still to be collected";
        // The age is left off at 0 days, so a backlog from today reads without "oldest 0 days".
        return pending.AgeDays > 0 ? $"{line} · oldest {pending.AgeDays} days" : line;
    }

    /// <summary>
    /// How much an open booking's advance falls short, as a chip on its row.
    /// </summary>
    public static string? ShortChip(Booking booking, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(booking);
        // A closed booking never shows the chip, even if its advance fell short while it was open.
        if (!booking.IsOpen || !booking.IsUnderfunded) return null;
        return "Short " + LegacyFormatters.Currency(booking.AdvanceShortfall, symbol);
    }

    /// <summary>
    /// The age on a row that is still waiting, and only past the window —
    /// every open booking is "awaiting pickup", so saying so on each of them
    /// marks nothing out.
    /// </summary>
    public static string? AgeSuffix(Booking booking, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(booking);
        var days = booking.AgeInDays(now);
        // Strictly greater: a booking exactly 30 days old shows no age, one 31 days old shows " ·
        // 31 days ago".
        return booking.IsOpen && days > AgeShownAfterDays ? $" · {days} days ago" : null;
    }

    /// <summary>
    /// The advance still held on an open booking.
    /// </summary>
    public static string? HeldLine(Booking booking, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(booking);
        if (!booking.IsOpen) return null;
        return LegacyFormatters.Currency(booking.AdvanceHeld, symbol) + " held";
    }

    /// <summary>
    /// What an empty list says: a search that found nothing, a status with
    /// no bookings in it, or no bookings at all.
    /// </summary>
    public static (string Title, string? Detail) Empty(bool hasQuery, string? status = null, bool anyBookings = false)
    {
        if (hasQuery) return ("Nothing matches that", null);
        // A status is named only when other bookings exist; with none anywhere the first-use text
        // shows instead.
        if (!string.IsNullOrEmpty(status) && anyBookings)
        {
            // The status is lowered into the sentence, so "Open" reads as "No open bookings".
            return ("No " + status.ToLowerInvariant() + " bookings", "Choose All to see every booking.");
        }
        return ("No bookings yet", "A booking is for a farmer who pays now and collects over the season. The rate is fixed on the day he pays, and the money is held against those exact goods until he lifts them.");
    }

    /// <summary>
    /// Only an open booking can be cancelled, and only by someone who may manage bookings.
    /// </summary>
    public static bool CanCancel(Booking booking, bool mayManageBookings)
    {
        ArgumentNullException.ThrowIfNull(booking);
        return booking.IsOpen && mayManageBookings;
    }

    /// <summary>
    /// The question asked before a booking is cancelled, and its two answers.
    /// </summary>
    public static (string Title, string Body, string KeepLabel, string ConfirmLabel) CancelConfirmation(Booking booking, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(booking);
        // The held-advance wording is used only above a paisa; otherwise the shorter message says
        // nothing about money.
        var body = booking.AdvanceHeld > 0.009m
            ? "The goods still booked will be released, and the " + LegacyFormatters.Currency(booking.AdvanceHeld, symbol) +
              " still held stays on the customer's khata as advance credit, where it has been since it was paid — it is not refunded here, so it stays available against their next bill." +
              "\n\nAnything already collected is untouched. Those goods really did leave the shop."
            : "The goods still booked will be released. Anything already collected is untouched.";
        return ("Cancel this booking?", body, "Keep it", "Cancel booking");
    }

    /// <summary>
    /// The figures at the top of a booking.
    /// </summary>
    public static IReadOnlyList<(string Label, decimal Amount)> Tiles(Booking booking)
    {
        ArgumentNullException.ThrowIfNull(booking);
        return
        [
            ("Booking value", booking.TotalValue),
            ("Advance held", booking.AdvanceHeld),
            ("Still to collect", booking.RemainingValue),
        ];
    }

    /// <summary>
    /// Who the booking is for, with the phone number when there is one.
    /// </summary>
    public static string WhoLine(Booking booking)
    {
        ArgumentNullException.ThrowIfNull(booking);
        // Without a name the line reads "Customer"; an empty phone adds no separator.
        return (booking.CustomerName ?? "Customer") + (string.IsNullOrEmpty(booking.CustomerPhone) ? string.Empty : " · " + booking.CustomerPhone);
    }

    /// <summary>
    /// How one lifting was paid: from the advance, and what went on the khata.
    /// </summary>
    public static string LiftingSplit(BookingLifting lifting, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(lifting);
        // At or below a paisa on the khata the whole lifting is said to come from the advance,
        // with no amounts shown.
        if (lifting.OnKhata <= 0.009m) return "from advance";
        return LegacyFormatters.Currency(lifting.PaidFromAdvance, symbol) + " from advance · " + LegacyFormatters.Currency(lifting.OnKhata, symbol) + " on khata";
    }

    /// <summary>
    /// Whether the till has anything to say about the customer at all.
    /// </summary>
    public static bool BarShown(bool bookingsEnabled, long? customerId, IReadOnlyCollection<Booking> openBookings)
    {
        ArgumentNullException.ThrowIfNull(openBookings);
        return bookingsEnabled && customerId != null && openBookings.Count > 0;
    }

    /// <summary>
    /// What the offer opens on. With more than one booking it does not name a
    /// booking at all; it says how many there are and what is left on all of
    /// them together.
    /// </summary>
    public static (string Message, string Detail, string ActionLabel) Offer(IReadOnlyCollection<Booking> openBookings, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(openBookings);
        // The sum runs over every open booking, so the detail is the combined value left to
        // collect, not one booking's.
        var coveredHowMany = openBookings.Sum(b => b.RemainingValue);
        var detail = LegacyFormatters.Currency(coveredHowMany, symbol) + " of goods still to collect";
        // Both branches share the action label; only the message differs with the count.
        return openBookings.Count == 1
            ? ("This customer has a booking", detail, "Lift from booking")
            : ($"This customer has {openBookings.Count} bookings", detail, "Lift from booking");
    }

    /// <summary>
    /// Whether there is a booking to choose between. No open bookings passed
    /// at all means no chooser.
    /// </summary>
    public static bool NeedsChooser(IReadOnlyCollection<Booking>? openBookings) => openBookings is { Count: >= 2 };

    /// <summary>
    /// One booking, as the till chooser lists it: what is still to be
    /// collected, and the advance already taken against it.
    /// </summary>
    public static string ChooserLine(Booking booking, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(booking);
        return LegacyFormatters.Currency(booking.RemainingValue, symbol) + " to collect · " + LegacyFormatters.Currency(booking.AdvanceHeld, symbol) + " advance";
    }

    /// <summary>
    /// What the cart says once a booking is underway.
    /// </summary>
    public static (string Number, string Advance, string Note, IReadOnlyList<(string Product, string Left)> Lines) Active(Booking booking, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(booking);
        return (
            "Lifting from " + booking.BookingNumber,
            LegacyFormatters.Currency(booking.AdvanceHeld, symbol) + " advance left",
            "Rates are locked at what the customer already paid",
            booking.Items
                .Where(i => !i.IsFullyLifted)
                .Select(i => (i.ProductName, $"{LegacyFormatters.Qty(i.RemainingQuantity)} of {LegacyFormatters.Qty(i.Quantity)} left · {LegacyFormatters.Currency(i.Rate, symbol)}"))
                .ToList());
    }

    /// <summary>
    /// The ids and rates the cart starts from when lifting through a booking.
    /// </summary>
    public static IReadOnlyDictionary<long, decimal> RatesFor(Booking booking)
    {
        ArgumentNullException.ThrowIfNull(booking);
        var rateByProduct = new Dictionary<long, decimal>();
        foreach (var item in booking.Items)
        {
            // Assigning by key keeps the last rate when a product appears more than once, instead
            // of throwing on a duplicate.
            rateByProduct[item.ProductId] = item.Rate;
        }
        return rateByProduct;
    }

    /// <summary>
    /// Opens the cart in booking mode for this booking.
    /// </summary>
    public static void Pick(PosTill till, Booking booking)
    {
        ArgumentNullException.ThrowIfNull(till);
        // The cart receives the booking id and its locked rates together, so booking mode starts
        // with the booking's prices.
        till.Cart.SetBooking(booking.Id, RatesFor(booking));
    }

    /// <summary>
    /// Takes the cart out of booking mode.
    /// </summary>
    public static void Leave(PosTill till)
    {
        ArgumentNullException.ThrowIfNull(till);
        // Clearing booking mode is the only step here; whatever is in the cart is left to the cart
        // to handle.
        till.Cart.ClearBooking();
    }

    /// <summary>
    /// What one lifting goes out on, from what the sale saved and what the
    /// booking has left after it.
    /// </summary>
    public static IReadOnlyList<(string Name, decimal Lifting, decimal Left)> GatePassLines(Booking bookingAfter, Sale sale)
    {
        ArgumentNullException.ThrowIfNull(bookingAfter);
        ArgumentNullException.ThrowIfNull(sale);
        return sale.Items
            .Select(line =>
            {
                // RemainingQuantity — what is left on the booking after the lift.
                var leftAfter = bookingAfter.Items.FirstOrDefault(i => i.ProductId == line.ProductId)?.RemainingQuantity ?? 0m;
                return (line.ProductName, line.Quantity, leftAfter);
            })
            .ToList();
    }

    /// The tolerance below which a lifted quantity counts as nothing.
    public const decimal LiftedTolerance = 0.0001m;

    /// Null status means All.
    public static readonly IReadOnlyList<(string? Status, string Label)> StatusChips =
    [
        ("Open", "Open"),
        ("Completed", "Completed"),
        ("Cancelled", "Cancelled"),
        (null, "All"),
    ];
}
