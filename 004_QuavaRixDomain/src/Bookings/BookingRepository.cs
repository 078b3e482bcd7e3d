using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Sync;

namespace QuavaRix.Domain.Bookings;

/// <summary>Customer bookings / orders, with their lifting receipts.</summary>
public sealed class BookingRepository(AgroDatabase database)
{
    /// <summary>The settings key that turns the feature on, and the notices the writers refuse
    /// with.</summary>
    public const string EnabledKey = "bookings_enabled";
    public const string SwitchedOffMessage =
        "Bookings are switched off. Turn them on in Settings → What this shop sells first.";
    public const string MissingMessage = "This booking no longer exists.";
    public const string CancelledMessage = "This booking was cancelled.";

    /// True when the shop has turned Bookings on. A settings row that is not literally
    /// <c>"true"</c> is off, whatever else it holds.
    public static bool IsEnabled(DbSession session)
    {
        DbRow? row = session.QuerySingleOrDefault(
            "SELECT value FROM settings WHERE key = @key LIMIT 1", new { key = EnabledKey });
        // The value is trimmed before the comparison, so " true " counts as on, but "True" or "1"
        // stays off.
        return row is not null && DartText.Trim(row.Text("value")) == "true";
    }

    public IReadOnlyList<Booking> GetAll(string? status = null, long? customerId = null) =>
        database.Read(s => GetAll(s, status, customerId));

    public static IReadOnlyList<Booking> GetAll(
        DbSession session, string? status = null, long? customerId = null, bool withItems = false)
    {
        // The filters are joined with AND, and each is added only when its argument is given. With
        // no arguments the query returns every booking, newest first.
        List<string> where = [];
        if (status is not null)
        {
            where.Add("status = @status");
        }
        if (customerId is not null)
        {
            where.Add("customer_id = @customerId");
        }

        string sql = "SELECT * FROM bookings"
            + (where.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", where))
            + " ORDER BY booking_date DESC, id DESC";
        // Both parameters are always bound, even when their clause is left out of the SQL.
        return session.Query(sql, new { status, customerId })
            .Select(r => withItems
                ? Booking.FromRow(r, Items(session, r.Long("id")))
                : Booking.FromRow(r))
            .ToList();
    }

    public IReadOnlyList<Booking> GetAllWithItems(string? status = null) =>
        database.Read(s => GetAll(s, status, withItems: true));

    public Booking? GetById(long id) => database.Read(s => GetById(s, id));

    public static Booking? GetById(DbSession session, long id)
    {
        DbRow? row = session.QuerySingleOrDefault(
            "SELECT * FROM bookings WHERE id = @id LIMIT 1", new { id });
        // A missing booking gives null rather than an exception. Its lines are loaded in the same
        // session.
        return row is null ? null : Booking.FromRow(row, Items(session, id));
    }

    public static IReadOnlyList<BookingItem> Items(DbSession session, long bookingId) =>
        session.Query("SELECT * FROM booking_items WHERE booking_id = @bookingId ORDER BY id",
            new { bookingId }).Select(BookingItem.FromRow).ToList();

    /// <summary>Open bookings of one customer, oldest first.</summary>
    public IReadOnlyList<Booking> OpenForCustomer(long customerId) =>
        database.Read(s => OpenForCustomer(s, customerId));

    /// <summary>
    /// Sorting by date and then id keeps bookings made on the same date in the order they were
    /// inserted.
    /// </summary>
    public static IReadOnlyList<Booking> OpenForCustomer(DbSession session, long customerId) =>
        session.Query(
            "SELECT * FROM bookings WHERE customer_id = @customerId AND status = @status"
            + " ORDER BY booking_date ASC, id",
            new { customerId, status = "Open" })
            .Select(r => Booking.FromRow(r, Items(session, r.Long("id")))).ToList();

    public IReadOnlyList<BookingLifting> Liftings(long bookingId) =>
        database.Read(s => Liftings(s, bookingId));

    public static IReadOnlyList<BookingLifting> Liftings(DbSession session, long bookingId) =>
        session.Query(
            "SELECT * FROM booking_liftings WHERE booking_id = @bookingId"
            + " ORDER BY lifting_number DESC, id",
            new { bookingId }).Select(BookingLifting.FromRow).ToList();

    /// <summary>Reserved stock: booked, not yet handed over, on Open bookings.</summary>
    public decimal ReservedQuantity(long productId) =>
        database.Read(s => ReservedQuantity(s, productId));

    public static decimal ReservedQuantity(DbSession session, long productId)
    {
        // The sum counts only what is still owed on Open bookings. Completed and Cancelled
        // bookings reserve nothing, and a product with no lines gives 0.
        decimal reserved = Dec.FromDbOrZero(session.Scalar(
            """
            SELECT COALESCE(SUM(bi.quantity - bi.lifted_quantity), 0) AS qty
            FROM booking_items bi
            JOIN bookings b ON b.id = bi.booking_id
            WHERE bi.product_id = @productId AND b.status = @status
            """, new { productId, status = "Open" }));
        // A sum that comes out negative, such as a line lifted past its quantity, is reported as 0
        // reserved.
        return reserved < 0 ? 0 : reserved;
    }

    /// <summary><c>productId → reserved</c>, for the row "Booked" column.</summary>
    public IReadOnlyDictionary<long, decimal> ReservedQuantities() =>
        database.Read(BookingRepository.ReservedQuantities);

    public static IReadOnlyDictionary<long, decimal> ReservedQuantities(DbSession session) =>
        session.Query(
            """
            SELECT bi.product_id AS pid,
                   COALESCE(SUM(bi.quantity - bi.lifted_quantity), 0) AS qty
            FROM booking_items bi
            JOIN bookings b ON b.id = bi.booking_id
            WHERE b.status = @status
            GROUP BY bi.product_id
            """, new { status = "Open" })
            .ToDictionary(r => r.Long("pid"), r => decimal.Max(0m, r.Dec("qty")));

    /// <summary>The home dashboard's "waiting to be handed over" card.</summary>
    public PendingBookings Pending() => database.Read(BookingRepository.Pending);

    public static PendingBookings Pending(DbSession session) => Pending(session, null);

    /// <summary>Only quantity still owed counts — a fully lifted booking awaiting completion is
    /// excluded.</summary>
    public static PendingBookings Pending(DbSession session, BranchScope? scope)
    {
        // An aggregate with no GROUP BY always returns exactly one row, so the null-forgiving
        // operator holds. When nothing is pending, the count is 0 and "oldest" is null.
        DbRow row = session.QuerySingleOrDefault(
            """
            SELECT COUNT(DISTINCT b.id) AS n,
                   COALESCE(SUM(bi.quantity - bi.lifted_quantity), 0) AS qty,
                   MIN(b.booking_date) AS oldest
            FROM bookings b
            JOIN booking_items bi ON bi.booking_id = b.id
            WHERE b.status = @status AND bi.quantity > bi.lifted_quantity
            """ + (scope?.Filter("b.id") ?? string.Empty), new { status = "Open" })!;
        // With no oldest date the age is 0 days, not the time since some default date.
        DateTime? oldest = LegacyDates.TryParse(row.Text("oldest"));
        DateTime now = session.Database.Clock.LocalNow;
        return new PendingBookings(row.Long("n"), row.Dec("qty"),
            oldest is null ? 0 : BookingRules.WholeDays(now - oldest.Value));
    }

    /// <summary>
    /// Inserts an open booking. No stock moves until the goods are handed over, so nothing here
    /// touches <c>products</c>.
    /// </summary>
    /// <exception cref="DomainException">Bookings are switched off on this shop.</exception>
    public static BookingCreated Create(DbSession session, NewBooking booking, long userId)
    {
        ArgumentNullException.ThrowIfNull(booking);
        // The switch is checked inside the writer itself, so a caller that skips the UI check is
        // still refused.
        if (!IsEnabled(session))
        {
            throw new DomainException(
                "bookings_disabled", BookingRepository.SwitchedOffMessage);
        }
        IClock clock = session.Database.Clock;
        string now = LegacyDates.ToIso(clock.LocalNow);
        string number = BookingRepository.NextNumber(session);
        // The total is the sum of quantity × rate over the lines. For example, 3 × 250 + 2 × 100 =
        // 950. An empty line list gives a booking worth 0.
        decimal total = booking.Lines.Sum(l => l.Quantity * l.Rate);
        long id = session.Insert(
            """
            INSERT INTO bookings (booking_number, customer_id, customer_name, customer_phone, booking_date, total_value,
              advance_held, status, notes, created_by, created_at, updated_at)
            VALUES (@number, @CustomerId, @CustomerName, @CustomerPhone, @bookingDate, @total,
              @advance, @status, @Notes, @userId, @now, @now)
            """,
            new
            {
                number, booking.CustomerId, booking.CustomerName, booking.CustomerPhone,
                bookingDate = LegacyDates.ToIso(booking.BookingDate ?? clock.LocalNow),
                total = Dec.ToReal(total), advance = Dec.ToReal(booking.AdvanceHeld),
                status = "Open", booking.Notes, userId, now,
            });
        // Only the booking's handle is returned. Each line's handle is registered in the loop
        // below, but the caller does not get it.
        string handle = RowIdentity.For(session, "bookings", id);

        List<long> itemIds = [];
        foreach (NewBookingLine line in booking.Lines)
        {
            long itemId = session.Insert(
                """
                INSERT INTO booking_items (booking_id, product_id, product_name, unit_type, quantity, lifted_quantity, rate, loose_kg_per_bag)
                VALUES (@id, @ProductId, @ProductName, @UnitType, @quantity, 0, @rate, @loose)
                """,
                new
                {
                    id, line.ProductId, line.ProductName, line.UnitType,
                    quantity = Dec.ToReal(line.Quantity), rate = Dec.ToReal(line.Rate),
                    loose = line.LooseKgPerBag is null ? (double?)null : Dec.ToReal(line.LooseKgPerBag.Value),
                });
            RowIdentity.For(session, "booking_items", itemId);
            itemIds.Add(itemId);
        }

        return new(id, handle, number, total, itemIds);
    }

    /// <summary>
    /// Next booking number. A bare series counts on from the highest bare “B-00001” number; a
    /// scoped series increments within the shop’s own scope.
    /// </summary>
    public static string NextNumber(DbSession session)
    {
        string? number;
        WriterSeries? series = WriterSeries.Of(session);
        if (series is not null)
        {
            // A scoped series numbers within its own stem, and the lines below are skipped.
            if (!series.Bare)
            {
                return DocumentSeries.Next(session, "bookings", "booking_number", DocumentSeries.Stem("B", series.Head), 5);
            }
            number = DocumentSeries.LastBare(session, "bookings", "booking_number");
        }
        else
        {
            // Ordering by length first makes "B-100000" sort above "B-99999", which plain text
            // ordering would put below it.
            number = session.QuerySingleOrDefault(
                "SELECT booking_number FROM bookings ORDER BY LENGTH(booking_number) DESC NULLS LAST, booking_number DESC LIMIT 1")
                ?.Text("booking_number");
        }

        long digits = 1;
        if (number is not null)
        {
            // Only the part after the last '-' is read, so a scoped prefix does not affect the
            // count. "B-00041" gives 42, which becomes "B-00042".
            string tail = number[(number.LastIndexOf('-') + 1)..];
            // A tail that cannot be parsed counts as 0, so the next number is B-00001.
            digits = (TillNumbers.TryParseInt(tail) ?? 0) + 1;
        }
        // Numbers are padded to five digits. Beyond 99999 they simply grow longer, and the
        // length-first ordering above still finds the highest one.
        return "B-" + digits.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(5, '0');
    }

    /// <summary>Banks customer money against an open booking.</summary>
    public static bool AddAdvance(DbSession session, long bookingId, decimal amount)
    {
        // A zero or negative amount writes nothing and reports false, and so does a missing
        // booking.
        if (amount <= 0m)
        {
            return false;
        }
        DbRow? row = session.QuerySingleOrDefault(
            "SELECT advance_held FROM bookings WHERE id = @bookingId", new { bookingId });
        if (row is null)
        {
            return false;
        }
        // This is read and then written rather than added in SQL, so it relies on the session not
        // interleaving with another writer.
        decimal held = row.Dec("advance_held") + amount;
        session.Execute("UPDATE bookings SET advance_held = @held, updated_at = @now WHERE id = @bookingId",
            new { held = Dec.ToReal(held), now = LedgerPosting.Now(session), bookingId });
        return true;
    }

    /// <summary>
    /// Records a (possibly partial) lifting: raises <c>lifted_quantity</c> per line and closes
    /// the booking once everything is handed over. If <paramref name="fromAdvance"/> is non-zero
    /// the customer’s banked advance is drawn down by as much as is available.
    /// </summary>
    public static BookingLifted RecordLifting(
        DbSession session, long bookingId, SaleDraft sale, decimal fromAdvance,
        long userId, string receivedBy, string? notes = null)
    {
        ArgumentNullException.ThrowIfNull(sale);
        IClock clock = session.Database.Clock;
        string now = LegacyDates.ToIso(clock.LocalNow);
        DbRow booking = session.QuerySingleOrDefault(
            "SELECT * FROM bookings WHERE id = @bookingId LIMIT 1", new { bookingId })
            ?? throw new DomainException("booking_missing", BookingRepository.MissingMessage);
        // A Completed booking is not refused here. Only Cancelled is.
        if (booking.Text("status") == "Cancelled")
        {
            throw new DomainException("booking_cancelled", BookingRepository.CancelledMessage);
        }
        decimal held = booking.Dec("advance_held");
        // The draw is limited to between 0 and the advance held. With 500 held, asking for 800
        // uses 500, and a negative request uses 0.
        decimal fromAdvanceUsed = Math.Clamp(fromAdvance, 0, held);

        List<BookingItem> items = session.Query(
            "SELECT * FROM booking_items WHERE booking_id = @bookingId ORDER BY id", new { bookingId })
            .Select(BookingItem.FromRow).ToList();

        DateTime saleDate = sale.SaleDate ?? clock.LocalNow;
        // The sale is posted first because the lifting row and the ledger description need its id
        // and invoice number.
        PostedSale posted = SaleRepository.InsertWithin(
            session, sale with
            {
                SaleDate = saleDate,
                PaymentMode = "Advance",
                PaidAmount = fromAdvanceUsed,
                Balance = Math.Max(0m, sale.Total - fromAdvanceUsed),
            }, userId);

        // Lifting numbers count up from 1 per booking. Because the number comes from the row
        // count, it can repeat once a lifting row has been deleted by a reversal.
        long liftNumber = (long)(session.Scalar(
            "SELECT COUNT(*) AS n FROM booking_liftings WHERE booking_id = @bookingId",
            new { bookingId }) ?? 0L) + 1;
        long liftingId = session.Insert(
            """
            INSERT INTO booking_liftings (booking_id, sale_id, lifting_number, lifting_date, total_value, paid_from_advance,
              received_by, notes, created_by, created_at)
            VALUES (@bookingId, @saleId, @liftingNumber, @liftingDate, @total, @drawn, @receivedBy, @notes, @userId, @now)
            """,
            new
            {
                bookingId, saleId = posted.SaleId, liftingNumber = liftNumber,
                liftingDate = LegacyDates.ToIso(saleDate),
                total = Dec.ToReal(sale.Total), drawn = Dec.ToReal(fromAdvanceUsed),
                receivedBy, notes, userId, now,
            });
        string liftingHandle = RowIdentity.For(session, "booking_liftings", liftingId);

        List<long> touched = [];
        Dictionary<long, decimal> lifted = items.ToDictionary(i => i.Id, i => i.LiftedQuantity);
        foreach (SaleLineDraft line in sale.Items)
        {
            // A sale line is matched to the first booking line with the same product. A second
            // booking line for that product never receives lifts.
            BookingItem? bookingLine = items.FirstOrDefault(i => i.ProductId == line.ProductId);
            if (bookingLine is null)
            {
                continue; // a line that was never booked in the first place
            }
            // The running figures are kept in a dictionary, so two sale lines for one product add
            // up before the cap is applied.
            decimal raised = lifted[bookingLine.Id] + line.Quantity;
            // The lifted quantity is capped at the booked quantity. With 10 booked and 7 already
            // lifted, a sale of 5 records 10, and the excess is sold without being counted against
            // the booking.
            lifted[bookingLine.Id] = raised > bookingLine.Quantity ? bookingLine.Quantity : raised;
            session.Execute("UPDATE booking_items SET lifted_quantity = @lifted WHERE id = @id",
                new { lifted = Dec.ToReal(lifted[bookingLine.Id]), id = bookingLine.Id });
            // Each touched line is listed once, even if several sale lines hit it.
            if (!touched.Contains(bookingLine.Id))
            {
                touched.Add(bookingLine.Id);
            }
        }

        // Draw the advance down on the customer's account; an amount too small to post writes
        // no ledger line.
        WrittenLedgerRow? advanceDebit = null;
        long customerId = booking.Long("customer_id");
        // The 0.009 threshold treats anything below one cent as nothing.
        if (fromAdvanceUsed > 0.009m)
        {
            // If the customer row is gone, the booking's advance is still reduced below, but no
            // ledger line or balance change is written.
            Customer? customer = CustomerRepository.GetById(session, customerId);
            if (customer is not null)
            {
                long party = customer.Id;
                decimal before = PartyBalance.BalanceFor(session, "customer", party);
                // The drawn amount is added to the party balance. For example, -500 before and 200
                // drawn gives -300 after.
                decimal after = before + fromAdvanceUsed;
                PartyBalance.WriteBalance(session, "customer", party, after, now);
                advanceDebit = LedgerPosting.Insert(session, new LedgerRow(
                    "customer", party, "Advance",
                    fromAdvanceUsed, after, LedgerDescriptions.BookingAdvanceUsed(
                        booking.TextOrEmpty("booking_number"), posted.Invoice.Number),
                    LedgerPosting.DatedOn(session, saleDate), now,
                    CreatedBy: userId, PaymentMode: "Advance"));
            }
        }

        decimal advanceLeft = held - fromAdvanceUsed;
        // Completion is re-read from the table after the updates. A remainder under 0.0001 counts
        // as fully lifted.
        bool complete = session.Query(
            "SELECT quantity, lifted_quantity FROM booking_items WHERE booking_id = @bookingId", new { bookingId })
            .All(r => r.Dec("quantity") - r.Dec("lifted_quantity") < 0.0001m);
        string status = complete ? "Completed" : "Open";
        // The advance stored on the booking is never saved below 0.
        decimal advanceAtSave = advanceLeft < 0 ? 0m : advanceLeft;
        session.Execute(
            "UPDATE bookings SET advance_held = @held, status = @status, updated_at = @now WHERE id = @bookingId",
            new { held = Dec.ToReal(advanceAtSave), status, now, bookingId });

        return new(bookingId, liftingId, liftingHandle, liftNumber, held, fromAdvanceUsed,
            advanceAtSave, status, posted, touched, advanceDebit);
    }

    /// <summary>
    /// Undoes the lifting a sale recorded and puts the booking back as it was before — the
    /// quantities handed over, the advance held, the customer's advance balance, and the
    /// Open / Completed status. Returns <c>null</c> for a sale that is not a lifting at all.
    /// </summary>
    public static LiftingReversed? ReverseLiftingOf(
        DbSession session, Sale sale, long? userId, string now)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // A sale maps to at most one lifting. If there are several, only the earliest is undone.
        DbRow? lifting = session.QuerySingleOrDefault(
            "SELECT * FROM booking_liftings WHERE sale_id = @saleId ORDER BY id LIMIT 1",
            new { saleId = sale.Id });
        if (lifting is null)
        {
            return null;
        }

        long liftingId = lifting.Long("id");
        long id = lifting.Long("booking_id");
        decimal advanceUsed = lifting.Dec("paid_from_advance");
        // The snapshot is taken before the row is deleted at the end, so the result can carry the
        // row as it stood.
        IReadOnlyDictionary<string, object?> sheet = RowSnapshots.Of(session, "booking_liftings", liftingId);

        DbRow? booking = session.QuerySingleOrDefault(
            "SELECT * FROM bookings WHERE id = @bookingId", new { bookingId = id });
        string bookingNumber = booking?.TextOrEmpty("booking_number") ?? string.Empty;

        // What this lifting handed over, per booking line, so it can come back off.
        Dictionary<long, decimal> handed = [];
        // A booking that no longer exists is treated like a cancelled one. No quantities, advance
        // or status are restored.
        string status = booking?.Text("status") ?? "Cancelled";
        decimal advanceBack = 0m;
        if (booking is not null)
        {
            List<BookingItem> lines = session.Query(
                "SELECT * FROM booking_items WHERE booking_id = @bookingId ORDER BY id", new { bookingId = id })
                .Select(BookingItem.FromRow).ToList();
            foreach (SaleItem line in sale.Items)
            {
                BookingItem? match = lines.FirstOrDefault(i => i.ProductId == line.ProductId);
                if (match is not null)
                {
                    // Quantities are summed per booking line, mirroring how the lifting matched
                    // sale lines by product.
                    handed[match.Id] = handed.GetValueOrDefault(match.Id) + line.Quantity;
                }
            }
            foreach (KeyValuePair<long, decimal> pair in handed)
            {
                // The lifting capped the line at its booked quantity without recording the cap, so
                // the line keeps at least what the booking's other liftings handed over (capped the
                // same way). With 10 booked, 7 lifted before and a sale of 5, 10 goes back to 7.
                // The result is floored at 0.
                BookingItem item = lines.Single(i => i.Id == pair.Key);
                decimal others = Dec.FromDbOrZero(session.Scalar(
                    "SELECT COALESCE(SUM(si.quantity),0) as q FROM sale_items si JOIN booking_liftings l ON l.sale_id = si.sale_id " +
                    "WHERE l.booking_id = @bookingId AND l.id <> @liftingId AND si.product_id = @productId",
                    new { bookingId = id, liftingId, productId = item.ProductId }));
                decimal back = decimal.Max(item.LiftedQuantity - pair.Value, decimal.Min(item.Quantity, others));
                session.Execute("UPDATE booking_items SET lifted_quantity = @lifted WHERE id = @itemId",
                    new { lifted = Dec.ToReal(decimal.Max(0m, back)), itemId = pair.Key });
            }

            // A cancelled booking is not reopened, so its status and its advance stand.
            if (status != "Cancelled")
            {
                // The amount drawn goes back onto whatever the booking holds now. 100 held plus
                // 200 drawn restores 300.
                advanceBack = advanceUsed;
                // The status is recomputed with the same tolerance as the lifting, so a partly
                // handed-over booking reopens.
                status = session.Query(
                    "SELECT quantity, lifted_quantity FROM booking_items WHERE booking_id = @bookingId",
                    new { bookingId = id })
                    .All(r => r.Dec("quantity") - r.Dec("lifted_quantity") < 0.0001m)
                    ? "Completed" : "Open";
                session.Execute(
                    "UPDATE bookings SET advance_held = @held, status = @status, updated_at = @now WHERE id = @bookingId",
                    new { held = Dec.ToReal(booking.Dec("advance_held") + advanceUsed), status, now, bookingId = id });
            }
        }

        WrittenLedgerRow? refund = null;
        if (advanceUsed > 0.009m)
        {
            // The refund is matched on the exact description the lifting wrote. If the booking
            // number or invoice number has changed since, nothing is refunded.
            long? customerId = booking?.Long("customer_id");
            // The posting is identified by the same booking and invoice the lifting wrote; one
            // that is already gone is left gone rather than given back a second time.
            if (customerId is not null && session.QuerySingleOrDefault(
                    "SELECT id FROM ledgers WHERE entity_type = @type AND entity_id = @customerId AND transaction_type = @advance AND description = @used ORDER BY id LIMIT 1",
                    new
                    {
                        type = "customer", customerId = customerId.Value,
                        advance = "Advance",
                        used = LedgerDescriptions.BookingAdvanceUsed(bookingNumber, sale.InvoiceNumber),
                    }) is not null)
            {
                long customer = customerId.Value;
                decimal before = PartyBalance.BalanceFor(session, "customer", customer);
                // This mirrors the lifting's addition. The balance moves back down by the amount
                // drawn, and the row is posted as a negative amount.
                decimal after = before - advanceUsed;
                PartyBalance.WriteBalance(session, "customer", customer, after, now);
                refund = LedgerPosting.Insert(session, new LedgerRow(
                    "customer", customer, "Advance",
                    -advanceUsed, after, LedgerDescriptions.BookingAdvanceGivenBack(
                        bookingNumber, sale.InvoiceNumber), now, now,
                    CreatedBy: userId, PaymentMode: "Advance"));
            }
        }

        // The lifting row goes with the sale it recorded.
        session.Execute("DELETE FROM booking_liftings WHERE id = @liftingId", new { liftingId });
        return new(id, bookingNumber, sheet, handed, advanceBack, status, refund);
    }

    /// <summary>
    /// Cancels a booking. Goods already handed over stay as sold; the banked advance is cleared
    /// and reported back in the result.
    /// </summary>
    public static BookingCancelled? Cancel(DbSession session, long bookingId, long userId)
    {
        DbRow? row = session.QuerySingleOrDefault(
            "SELECT * FROM bookings WHERE id = @bookingId LIMIT 1", new { bookingId });
        // A missing booking and a booking that is already cancelled both give null, so a second
        // cancel does nothing.
        if (row is null || row.Text("status") == "Cancelled")
        {
            return null;
        }
        decimal held = row.Dec("advance_held");
        long customerId = row.Long("customer_id");
        string bookingNumber = row.TextOrEmpty("booking_number");

        string now = LedgerPosting.Now(session);
        // Only the booking row changes. No ledger line or party balance is written, and lifted
        // quantities stay as they are.
        session.Execute(
            "UPDATE bookings SET status = @status, advance_held = 0, updated_at = @now WHERE id = @bookingId",
            new { status = "Cancelled", now, bookingId });

        // The advance held before cancelling is reported so the caller can settle it. The
        // new-advance figure and the refund row are always null here.
        return new(bookingId, bookingNumber, customerId, held, null, null);
    }
}

/// <summary>What <see cref="BookingRepository.Pending"/> reports.</summary>
public sealed record PendingBookings(long Count, decimal Quantity, int AgeDays);

#if SECOND_COPY // second copy of BookingCreated, BookingLifted, LiftingReversed, BookingCancelled, built from Bookings/BookingCommitted.cs
/// <summary>What <see cref="BookingRepository.Create"/> wrote.</summary>
public sealed record BookingCreated(
    long Id, string Handle, string Number, decimal Total, IReadOnlyList<long> ItemIds);

/// <summary>
/// What a lifting wrote: the lifting row and its handle, the advance before and after, the
/// posted sale, the booking lines it touched and any ledger line for the advance drawn.
/// </summary>
public sealed record BookingLifted(
    long BookingId, long LiftingId, string LiftingHandle,
    long LiftingNumber, decimal AdvanceOnBooking, decimal FromAdvance,
    decimal AdvanceLeft, string Status, PostedSale Sale,
    IReadOnlyList<long> TouchedItemIds, WrittenLedgerRow? AdvanceDebit)
{
    /// <summary>The shop's invoice, for the bill screen.</summary>
    public string InvoiceNumber => Sale.Invoice.Number;
}

/// <summary>
/// What a lifting reversal wrote: which booking it un-did, the lifting row as it stood before
/// deletion, and what it restored.
/// </summary>
public sealed record LiftingReversed(
    long BookingId,
    string BookingNumber,
    IReadOnlyDictionary<string, object?> LiftingSnapshot,
    IReadOnlyDictionary<long, decimal> HandedOver,
    decimal HeldAfter,
    string StatusAfter,
    WrittenLedgerRow? AdvanceRefund);

/// <summary>
/// What a cancellation wrote, carried as data for the caller.
/// </summary>
public sealed record BookingCancelled(
    long BookingId,
    string BookingNumber,
    long CustomerId,
    decimal AdvanceReturned,
    decimal? NewAdvance,
    WrittenLedgerRow? AdvanceRefund);
#endif
