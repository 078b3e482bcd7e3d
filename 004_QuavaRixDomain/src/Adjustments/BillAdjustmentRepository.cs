using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Adjustments;

/// <summary>
/// Bill Adjustments and Debit Notes: the change is made on the bill itself,
/// because the customer keeps that bill and hands the goods back on it. A cash adjustment on a paid bill
/// pays the money back as an expense; any other adjustment goes onto the khata.
/// </summary>
public sealed class BillAdjustmentRepository(AgroDatabase database)
{
    /// <summary>the note's <c>expenses.category</c>: shows up wherever the business asks which money left this month.</summary>
    public const string RefundCategory = "Bill Adjustment Refund";
    /// <summary>expenses has no reference_uuid: 'reference_id' is the BILL id, 'reference_type' separates the notes.</summary>
    public const string ReferenceType = "bill_adjustment";
    /// <summary>the wholesale book's note. Own marker so a
    /// wholesale bill and a retail bill with the same number never read each other's cash.</summary>
    public const string WholesaleReferenceType = "wholesale_bill_adjustment";

    /// <summary>all the notes on a bill, newest first — the card under the bill.</summary>
    public IReadOnlyList<BillAdjustment> ForBill(long billId, string book = "retail")
        => database.Read(s => ForBill(s, billId, book));

    /// <inheritdoc cref="ForBill(long, string)"/> <param name="session">the open session</param> <param name="book"><c>retail</c> or <c>wholesale</c></param>
    public static IReadOnlyList<BillAdjustment> ForBill(DbSession session, long billId, string book = "retail")
    {
        // With no adjustments table yet, a bill simply has no notes; a reverse sorts after the
        // note it undoes when both share a time and number.
        return !session.TableExists("v2_bill_adjustments")
            ? new List<BillAdjustment>()
            : session.Query("SELECT * FROM v2_bill_adjustments WHERE book = @book AND bill_id = @billId"
                          + " ORDER BY created_at DESC NULLS LAST, adjustment_number DESC, (reverses_uuid IS NULL) NULLS FIRST",
                    new { book, billId })
                .Select(BillAdjustment.FromRow).ToList();
    }

    /// <summary>One adjustment by uuid, or null.</summary>
    public static BillAdjustment? Get(DbSession session, string uuid)
        => session.TableExists("v2_bill_adjustments")
           && session.QuerySingleOrDefault(
                "SELECT * FROM v2_bill_adjustments WHERE uuid = @uuid", new { uuid }) is { } row
               ? BillAdjustment.FromRow(row)
               : null;

    /// <summary>Net change of ONE bill's adjustments, in shopkeeper signs.</summary>
    public static decimal NetFor(DbSession session, long billId, string book = "retail")
        => session.TableExists("v2_bill_adjustments")
            ? Dec.FromDbOrZero(session.Scalar(
                "SELECT COALESCE(SUM(amount), 0) FROM v2_bill_adjustments WHERE book = @book AND bill_id = @billId",
                new { book, billId }))
            : 0m;

    /// <inheritdoc cref="Insert" />
    public static BillAdjustment InsertWithin(DbSession session, BillAdjustmentDraft draft, string number, long userId)
        => Insert(session, draft, number, userId);

    /// <summary>Cancels a note by inserting its reverse and marking the original as cancelled by it.</summary>
    public static BillAdjustment CancelWithin(DbSession session, string uuid, string reason, string number, long userId)
    {
        // The table may not exist yet on an older database, and Get would then report the note as
        // gone.
        V2Schema.EnsureBillAdjustments(session);
        BillAdjustment old = Get(session, uuid)
            ?? throw new DomainException("adjustment_gone", "This note no longer exists.");
        // The refusal is checked before anything is written, so a refused cancel leaves no reverse
        // behind.
        string? refusal = BillAdjustmentRules.CancelRefusal(old, reason);
        if (refusal is not null) throw new DomainException("adjustment_cancel_refused", refusal);

        // The reverse goes through the same Insert as any note, so it is checked against the bill
        // as it stands now and can be refused like any other note.
        BillAdjustment reverse = Insert(session, BillAdjustmentRules.Reverse(old, reason), number, userId, old);
        // The original is marked only after its reverse exists, so cancelled_by_uuid always names
        // a row that is really there.
        session.Execute("UPDATE v2_bill_adjustments SET cancelled_by_uuid = @by WHERE uuid = @uuid",
            new { by = reverse.Uuid, uuid });
        return reverse;
    }

    private static BillAdjustment Insert(
        DbSession session, BillAdjustmentDraft draft, string number, long userId, BillAdjustment? reverses = null)
    {
        // Draft is checked before the schema is touched, so a null draft changes nothing.
        ArgumentNullException.ThrowIfNull(draft);
        V2Schema.EnsureBillAdjustments(session);

        ReturnBook book = AdjustmentBooks.Of(draft.Book);
        string today = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        // The wholesale book's buyer columns are customer_id + customer_name even on a supplier bill
        // (a wholesale billing has no supplier_id of its own): the column NAMES hold the counter-account's key.
        string columns = book.IsWholesale ? "shop_id AS customer_id, shop_name AS customer_name, party_type" : "customer_id, customer_name";

        // Reading the bill before any write means a missing bill throws while the session is still
        // unchanged.
        DbRow bill = session.QuerySingleOrDefault(
            $"SELECT id, invoice_number, {columns}, total, paid_amount, balance, payment_mode, status FROM {book.BillsTable} WHERE id = @id",
            new { id = draft.BillId })
            ?? throw new DomainException("adjustment_bill_gone", "This bill no longer exists.");
        // A soft-deleted bill still reads back, so the status is checked separately.
        if (bill.Text("status") == "Deleted") throw new DomainException("adjustment_bill_deleted", "This bill was cancelled, so it cannot be adjusted.");

        decimal amount = draft.Amount; // +up, -down
        // The rules see returns and earlier notes, so several notes together can never take the
        // bill below what it is worth.
        var figures = new BillFigures(
            bill.Dec("total"), bill.Dec("paid_amount"), bill.Dec("balance"),
            bill.NullableLong("customer_id"),
            PaymentMethods.IsFromAdvance(bill.Text("payment_mode")),
            Returned(session, book, draft.BillId), NetFor(session, draft.BillId, book.Name));
        BillAdjustmentRules.Check(draft, figures);

        // A wholesale sale to a supplier is the supplier's account; every other wholesale bill is the shop's.
        string entity = book.IsWholesale && bill.Text("party_type") == "supplier" ? "supplier" : book.PartyEntityType;
        long? partyId = bill.NullableLong("customer_id");
        // The party's current name wins over the name copied onto the bill; the bill's copy covers
        // a party row that is gone.
        string? name = partyId is { } id ? PartyName(session, entity, id) ?? bill.Text("customer_name") : bill.Text("customer_name");
        string invoice = bill.TextOrEmpty("invoice_number");

        string marker = book.IsWholesale ? WholesaleReferenceType : ReferenceType;
        // A negative amount is a credit note and a positive one a debit note, e.g. -200 prints
        // Credit Note.
        string narrative = $"{(amount < 0 ? "Credit Note" : "Debit Note")} {number} — invoice {invoice}: {draft.Reason.Trim()}";

        decimal? balance = null;
        decimal billChange = 0;
        // A Cash note is always a fall here, since the rules refuse cash on a rise; the khata
        // branch is reached only with a customer, so partyId is set there.
        if (draft.Mode == "Cash")
        {
            // Down, on the counter, paid out in cash: money leaves the register and the drawer shortens.
            decimal cash = -amount;
            long expenseId = session.Insert(
                "INSERT INTO expenses (category, description, amount, payment_mode, expense_date, notes, reference_id, reference_type, created_by, created_at)\r\n"
                + "VALUES (@category, @description, @amount, 'Cash', @now, @notes, @billId, @referenceType, @userId, @now)",
                new
                {
                    category = RefundCategory,
                    description = $"Refund to {name ?? "customer"} — invoice {invoice}",
                    amount = cash.ToReal(),
                    now = today,
                    notes = $"Credit Note {number} — {draft.Reason.Trim()}",
                    billId = draft.BillId,
                    referenceType = marker,
                    userId,
                });
            RowIdentity.For(session, "expenses", expenseId);
            session.Execute(
                $"UPDATE {book.BillsTable} SET paid_amount = @paid WHERE id = @id",
                new { paid = (bill.Dec("paid_amount") - cash).ToReal(), id = draft.BillId });

            // A cash refund leaves the khata balance unchanged: the row posts 0 with the current
            // balance only so the account's history shows the refund.
            if (partyId is { } khataCash && KhataOf(session, entity, khataCash) is { } key)
            {
                balance = Balance(session, key);
                if (balance is { } b)
                    LedgerPosting.Insert(session, new LedgerRow(
                        key.Type, key.Id, "Bill Adjustment", 0, b,
                        $"{narrative} (Rs. {cash.ToStringAsFixed(0)} cash back)",
                        today, today, ReferenceId: draft.BillId, ReferenceType: marker, CreatedBy: userId));
            }
        }
        else
        {
            // Up or down on the khata. A supplier's khata takes the opposite sign.
            var move = PartyBalance.ApplyDelta(session, entity, partyId!.Value, entity == "supplier" ? -amount : amount, today);
            LedgerPosting.Insert(session, new LedgerRow(
                move.Type, move.Id, "Bill Adjustment", move.Amount, move.BalanceAfter,
                narrative, today, today, ReferenceId: draft.BillId, ReferenceType: marker, CreatedBy: userId));
            balance = move.BalanceAfter;

            decimal oldBalance = bill.Dec("balance");
            // A cancelling note takes back exactly the change the cancelled note recorded on the bill;
            // only a note that recorded none has it estimated again.
            decimal billDelta = reverses is null
                ? amount
                : -(reverses.BillBalanceChange ?? BillAdjustmentRules.EstimatedBillChange(reverses.Amount, figures, oldBalance));
            decimal raw = billDelta;
            // A bill's balance never goes below zero: an overpayment is the customer's advance.
            billChange = raw >= 0 ? raw : -Math.Min(-raw, oldBalance);
            session.Execute(
                $"UPDATE {book.BillsTable} SET balance = @balance WHERE id = @id",
                new { balance = (oldBalance + billChange).ToReal(), id = draft.BillId });
        }

        // BillBalanceChange is stored so a later cancel can take back exactly this change rather
        // than estimate it.
        var note = new BillAdjustment(
            Guid.NewGuid().ToString(), number, draft.BillId, invoice,
            partyId, name, today, amount, draft.ExtraAmount, draft.Mode, draft.Lines, draft.Reason.Trim(), balance, userId)
        { Book = book.Name, ReversesUuid = reverses?.Uuid, BillBalanceChange = billChange };

        session.Execute(
            "INSERT INTO v2_bill_adjustments (uuid, adjustment_number, book, bill_id, invoice_number, customer_id, customer_name,\r\n"
            + "  adjustment_date, amount, extra_amount, mode, lines, reason, balance_after, created_by, created_at, reverses_uuid, bill_balance_change)\r\n"
            + "VALUES (@Uuid, @Number, @Book, @BillId, @InvoiceNumber, @CustomerId, @CustomerName, @Date, @amount, @extra, @Mode, @lines,\r\n"
            + "  @Reason, @balance, @CreatedBy, @Date, @ReversesUuid, @billChange)",
            new
            {
                note.Uuid, note.Number, note.Book, note.BillId, note.InvoiceNumber, note.CustomerId, note.CustomerName, note.Date,
                amount = amount.ToReal(), extra = draft.ExtraAmount.ToReal(), note.Mode,
                lines = AdjustmentLines.ToJson(draft.Lines), note.Reason, balance = balance?.ToReal(),
                note.CreatedBy, note.ReversesUuid, billChange = billChange.ToReal(),
            });
        return note;
    }

    /// <summary>
    /// All returns on this bill are summed, whatever their date.
    /// </summary>
    private static decimal Returned(DbSession session, ReturnBook book, long billId)
        => Dec.FromDbOrZero(session.Scalar(
            $"SELECT COALESCE(SUM(total), 0) FROM {book.ReturnsTable} WHERE sale_id = @billId", new { billId }));

    /// <summary>
    /// A party row that no longer exists gets no ledger row; suppliers get their ledger key from
    /// PartyBalance instead of their own id.
    /// </summary>
    private static LedgerKey? KhataOf(DbSession session, string entity, long id)
        => session.Scalar(
                 $"SELECT 1 FROM {LedgerEntity.TableFor(entity)} WHERE id = @id", new { id }) is null
            ? null
            : entity == "supplier" ? PartyBalance.LedgerKeyForSupplier(session, id) : new LedgerKey(entity, id);

    /// <summary>
    /// Null when the account row is missing, and the cash branch then posts nothing.
    /// </summary>
    private static decimal? Balance(DbSession session, LedgerKey key)
        => session.QuerySingleOrDefault(
            $"SELECT balance FROM {LedgerEntity.TableFor(key.Type)} WHERE id = @id", new { id = key.Id })?.Dec("balance");

    private static string? PartyName(DbSession session, string entity, long id)
        => session.Scalar(entity switch
        {
            "shop" => "SELECT shop_name FROM shops WHERE id = @id",
            "supplier" => "SELECT company_name FROM suppliers WHERE id = @id",
            _ => "SELECT name FROM customers WHERE id = @id",
        }, new { id }) as string;
}
