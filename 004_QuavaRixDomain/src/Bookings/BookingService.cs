using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Bookings;

/// <summary>
/// Books an order now for stock a buyer will take later (Dart BookingService).
///
/// When a booking is taken its advance is recorded as an ordinary payment even though no goods have
/// been handed over — so the customer is simply carrying credit against their next purchase. When
/// that buyer lifts the goods, <see cref="Lift"/> checks them out through the SAME rules as any other
/// sale.
///
/// <para>Every call here receives its <see cref="UserAccount"/> and its resolved
/// <see cref="Permissions"/> argument, and refuses with a readable
/// <see cref="DomainException"/> when the user may not use the feature:</para>
/// <list type="bullet">
///   <item><description><see cref="Take"/> and <see cref="AddAdvance"/> with
///         <see cref="AppAction.ManageBookings"/>.</description></item>
///   <item><description><see cref="Cancel"/> with
///         <see cref="AppAction.ManageBookings"/>.</description></item>
///   <item><description><see cref="Lift"/> with <see cref="AppAction.Sell"/> — a lifting is a
///         sale.</description></item>
/// </list>
///
/// <para>Cheque advances on bookings. Taking a booking on a cheque is the one place an advance is
/// SUSPENDED rather than posted: the cheque sits in its pending register instead of crediting the
/// customer's account.</para>
///
/// <para>The cheque is filed in the SAME transaction; a <see cref="DomainException"/> anywhere in it
/// rolls back with the booking.</para>
/// </summary>
public sealed class BookingService
{
    private readonly AgroDatabase Database;

    public const string OnlyOpenCanBeCancelled = "Only an open booking can be cancelled.";
    public const string CustomerGone = "That customer no longer exists.";
    public const string ProductGone = "That item no longer exists.";

    public BookingService(AgroDatabase database)
    {
        Database = database;
        Books = new BookingRepository(database);
    }

    public BookingRepository Books { get; }

    /// <summary>
    /// Books an order now and records any advance taken with it (Dart <c>takeBooking</c>). With
    /// Cheques on and the cheque mode picked, the advance is suspended in a pending cheque instead
    /// of crediting anything, and the booking itself records no advance.
    /// </summary>
    public BookingTaken Take(UserAccount user, Permissions permissions, BookingForm form)
    {
        ArgumentNullException.ThrowIfNull(form);
        Require(user, permissions, AppAction.ManageBookings);
        if (form.CustomerId is not { } customerId)
        {
            throw new DomainException("customer_required", "Choose a customer for this booking.",
                "customer");
        }

        // The sum test rejects a form whose lines all price to zero or less, even when lines are
        // present; a single line of 2 at 150 totals 300 and passes.
        if (form.Lines.Count == 0 || form.Lines.Sum(l => l.Quantity * l.Rate) <= 0m)
        {
            throw new DomainException("items_required", "Add at least one item.", "items");
        }

        return Database.Write(session =>
        {
            // Resolve the names now — the bookings are stored denormalised, exactly as on a bill.
            var customer = CustomerRepository.GetById(session, customerId)
                ?? throw new DomainException("customer_missing", CustomerGone, "customer");
            // Lines with a zero or negative quantity are dropped here rather than rejected, so
            // they never reach the stored booking, while the total checked earlier still counted
            // them.
            var lines = form.Lines.Where(l => l.Quantity > 0m).Select(l =>
            {
                // Each surviving line is checked against the catalogue inside the write; a product
                // removed since the form was filled aborts the whole booking, and nothing is
                // created.
                var product = ProductRepository.Find(session, l.ProductId)
                    ?? throw new DomainException("product_missing", ProductGone, "items");
                return new NewBookingLine(product.Id, product.Name, product.UnitType, l.Quantity,
                    l.Rate, l.LooseKgPerBag);
            }).ToList();

            // Cheque advance on a booking: suspend the advance in a pending cheque. Falls through to
            // the ordinary cash/bank advance when the cheque module is off.
            bool chequeAdvance = BookingFormRules.TakesMoney(form.Advance)
                && form.PaymentMode == "Cheque"
                && ChequeService.IsEnabled(session);
            // This check is made only after the customer and the products have been resolved, but
            // still before anything is written, so a missing number leaves no booking behind.
            if (chequeAdvance && (form.Cheque is null || DartText.IsBlank(form.Cheque!.Number)))
            {
                throw new DomainException("cheque_number_required",
                    "A cheque needs its number — it is how it is traced when the bank returns it.",
                    "chequeNumber");
            }

            // A cheque advance is stored as zero on the booking itself; the amount lives only in
            // the pending cheque until that cheque clears.
            var created = BookingRepository.Create(session,
                new NewBooking(customer.Id, customer.Name, customer.Phone,
                    chequeAdvance ? 0m : form.Advance, BookingFormRules.Notes(form.Notes), lines),
                user.Id);

            // The advance is money in, booked the hour it was taken under its own method. The sums
            // stay: the customer is simply carrying credit until the goods go out.
            RecoveryRecorded? advance = null;
            ChequeFiled? cheque = null;
            long? postedTo = null;
            if (chequeAdvance)
            {
                var details = form.Cheque!;
                // The booking number is read back after the insert because it is assigned by the
                // repository; it labels the cheque's notes as "Booking <number>".
                string bookingNo = BookingRepository.GetById(session, created.BookingId)!.BookingNumber;
                // The cheque is filed in the same session as the booking, so a failure here rolls
                // the booking back too.
                cheque = ChequeRegister.Receive(session, new NewCheque(
                    DartText.Trim(details.Number),
                    DartText.IsBlank(details.Bank) ? null : DartText.Trim(details.Bank),
                    details.ChequeDate?.ToDateTime(TimeOnly.MinValue), form.Advance,
                    "customer", customer.Id, customer.Name,
                    "booking", created.BookingId, session.Database.Clock.LocalNow,
                    ChequeService.JoinNotes(new[]
                    {
                        "Booking " + bookingNo,
                        DartText.IsBlank(details.Notes) ? null : DartText.Trim(details.Notes),
                    })), user.Id);
                ChequeEvents.AppendRegistered(session, cheque, "booking");
            }
            else if (BookingFormRules.TakesMoney(form.Advance))
            {
                // An explicitly chosen account wins; otherwise the method's saved default is used,
                // and it stays null for methods that do not bank.
                postedTo = AccountPosting.ResolveAccount(
                    session, form.ChosenAccountId, form.PaymentMode);
                advance = RecoveryPosting.Record(session, new RecoveryRequest(
                    customer.Id, form.Advance, "Advance for booking", user.Id, form.PaymentMode,
                    postedTo));
            }

            // The event carries the form's advance even on the cheque path, where the booking row
            // itself records zero.
            Outbox.Append(session, "booking.created", "booking",
                created.BookingUuid, BookingEvents.CreatedPayload(
                    session, created, form.Advance, form.PaymentMode, postedTo, advance));
            // The booking is read back so the caller sees the stored row, including the number and
            // any fields the repository filled in.
            return new BookingTaken(
                BookingRepository.GetById(session, created.BookingId)!, advance, cheque);
        });
    }

    /// <summary>
    /// Records an advance against a booking still waiting on its goods (Dart
    /// <c>addBookingAdvance</c>).
    /// </summary>
    public bool AddAdvance(UserAccount user, Permissions permissions, long bookingId, decimal amount)
    {
        Require(user, permissions, AppAction.ManageBookings);
        return Database.Write(session =>
        {
            // A false result from the repository ends the call with no event appended.
            if (!BookingRepository.AddAdvance(session, bookingId, amount)) { return false; }

            Outbox.Append(session, "booking.advance_added", "booking",
                RowIdentity.For(session, "bookings", bookingId),
                BookingEvents.AdvanceAddedPayload(session, bookingId, amount));
            return true;
        });
    }

    /// <summary>
    /// Checks the booked goods out and settles them (Dart <c>checkoutBooking</c>) — the same
    /// till as a sale. Asks the same <paramref name="answers"/> a sale asks, through the SHARED
    /// <see cref="CheckoutGate"/>; when the gate is not ready, nothing is saved and the decision is
    /// returned alone.
    /// </summary>
    public LiftResult Lift(UserAccount user, Permissions permissions, PosTill till,
        CheckoutAnswers? answers = null)
    {
        // The permissions object is checked first because the gate below also consults it for the
        // discount right.
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(till);
        Require(user, permissions, AppAction.Sell);
        // Only a till already bound to a booking can be lifted here; an unbound till is a caller
        // error rather than a user error, hence the non-domain exception.
        if (till.Cart.State.BookingId is not { } bookingId)
        {
            throw new InvalidOperationException(
                "The till is not in Booking mode: an ordinary bill goes through SaleService.Checkout.");
        }

        // Settings are loaded outside the write; the gate decision is made before any transaction
        // opens.
        var settings = new SettingsRepository(Database).Load();
        var decision = CheckoutGate.Evaluate(
            till, permissions.Can(user, AppAction.GiveDiscount), settings.ChequeEnabled,
            answers ?? CheckoutAnswers.None, settings.CurrencySymbol);
        // When the gate is not ready, nothing has been written and the cart is untouched, so the
        // shell can ask again with fuller answers.
        if (decision is not CheckoutDecision.Ready ready)
        {
            return new LiftResult(decision, null, null, null, null, null);
        }

        // The cart state and draft are captured before the write, because the cart is cleared only
        // after a successful commit.
        var state = till.Cart.State;
        var draft = till.Cart.ToSaleDraft();
        var recorded = Database.Write(session =>
        {
            var lifted = BookingRepository.RecordLifting(
                session, bookingId, draft, state.PaidAmount, user.Id, state.Notes, null);
            Outbox.Append(session, "booking.lifted", "booking",
                RowIdentity.For(session, "bookings", bookingId),
                BookingEvents.LiftedPayload(session, lifted));
            return (
                SaleRepository.GetById(session, lifted.Sale.SaleId)!,
                BookingRepository.Liftings(session, bookingId).Single(l => l.Id == lifted.LiftingId),
                BookingRepository.GetById(session, bookingId)!);
        });

        var (sale, lifting, updated) = recorded;
        // The cart is cleared only once the write has returned; a throw inside the write leaves
        // the till as it was.
        till.Cart.Clear();

        // The post-checkout actions a shell must run, carried ON the result — a booking lifting is
        // a sale, so a fixed date or a cheque must be able to ride it.
        ChequeToFile? record = null;
        // A cheque to file is produced only for a sale tied to a customer; it is returned for the
        // shell to act on and is not saved here.
        if (ready.Cheque is { } drawn && sale.CustomerId is { } customerId)
        {
            // Blank parts are dropped from the label, so a cheque with no notes yields just
            // "Invoice <number>".
            string partNo = string.Join(" · ", new[] { "Invoice " + sale.InvoiceNumber, drawn.Notes }
                .Where(t => !DartText.IsBlank(t)));
            record = new ChequeToFile(
                drawn.Number, drawn.Bank, drawn.ChequeDate, ready.ChequeAmount,
                customerId, till.CustomerName, sale.Id, partNo, user.Id);
        }

        // A fixed date via "We'll meet you in N days" is the SAME promise a Sale makes.
        Sales.PromiseRequest? counter = till.DueDate is { } due
            && sale.Balance > 0.009m
            && sale.CustomerId is { } counted
            ? new Sales.PromiseRequest(counted, due, sale.Balance,
                Recovery.RecoveryPromiseRepository.CounterPromiseNote(sale.InvoiceNumber), user.Id)
            : null;

        return new LiftResult(decision, sale, lifting, updated, counter, record);
    }

    /// <summary>
    /// Calls off a booking that will not go ahead (Dart <c>cancelBooking</c>). Completed bookings
    /// cannot be cancelled.
    /// </summary>
    public bool Cancel(UserAccount user, Permissions permissions, long bookingId)
    {
        Require(user, permissions, AppAction.ManageBookings);
        return Database.Write(session =>
        {
            var booking = BookingRepository.GetById(session, bookingId);
            // A booking that does not exist is not refused here; it falls through to the
            // repository, whose null result returns false.
            if (booking is not null && booking.IsCompleted)
            {
                throw new DomainException("booking_not_open", OnlyOpenCanBeCancelled);
            }

            var cancelled = BookingRepository.Cancel(session, bookingId, user.Id);
            // Null from the repository means nothing was cancelled, and no event is written.
            if (cancelled is null) { return false; }

            Outbox.Append(session, "booking.cancelled", "booking",
                RowIdentity.For(session, "bookings", bookingId),
                BookingEvents.CancelledPayload(session, cancelled));
            return true;
        });
    }

    /// <summary>
    /// What a gate pass needs (Dart <c>bookingGatePassContext</c>): the booking, the gate-pass
    /// number — the first lifting's, 1 when nothing has been lifted yet — and the lines with
    /// their bag-kg fills.
    /// </summary>
    public (Booking Booking, long LiftingNumber, IReadOnlyList<(string Name, decimal Quantity,
        decimal KgPerBag)> Lines, string? Notes)? GatePass(long bookingId, Sale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        return Database.Read(session =>
        {
            var fresh = BookingRepository.GetById(session, bookingId);
            if (fresh is null) { return ((Booking, long, IReadOnlyList<(string, decimal,
                decimal)>, string?)?)null; }

            var liftings = BookingRepository.Liftings(session, bookingId);
            // The first lifting's number is used as the gate-pass number; with no liftings yet it
            // is 1.
            long gatePass = liftings.Count == 0 ? 1L : liftings[0].LiftingNumber;
            return (fresh, gatePass, BookingRules.GatePassLines(fresh, sale), sale.Notes);
        });
    }

    private static void Require(UserAccount? user, Permissions permissions, AppAction action)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // A null user is refused with the same denial as a user lacking the right.
        if (user is null || !permissions.Can(user, action))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
        }
    }
}

/// <summary>
/// What <see cref="BookingService.Take"/> left behind. <paramref name="Advance"/> is the money
/// line filed with an advance — null when none was taken. <paramref name="Cheque"/> is set (and
/// <paramref name="Advance"/> null) when the advance was suspended in a pending cheque instead of
/// recorded as money.
/// </summary>
public sealed record BookingTaken(Booking Booking, RecoveryRecorded? Advance,
    ChequeFiled? Cheque = null);

#if SECOND_COPY // second copy of LiftResult, built from Bookings/LiftResult.cs
/// <summary>What a lifting produced, for the shell (Dart <c>checkoutBooking</c>):
/// the gate's <see cref="CheckoutDecision"/>, the sale, the lifting and the booking as now
/// standing. <see cref="Cheque"/> is the cheque to file once saved; <see cref="CounterPromise"/> is
/// the fixed-date promise of a credit lifting.</summary>
public sealed record LiftResult(CheckoutDecision Decision, Sale? Sale, BookingLifting? Lifting,
    Booking? Booking, Sales.PromiseRequest? CounterPromise, ChequeToFile? Cheque);
#endif
