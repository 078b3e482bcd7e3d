using System;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Recovery;

namespace QuavaRix.Domain.Cheques;

/// <summary>Files cheques and drives their lifecycle.</summary>
public static class ChequeRegister
{
    /// <summary>
    /// Register a cheque that has been handed over — a customer's, or one from a shop.
    /// </summary>
    public static ChequeFiled Receive(DbSession session, NewCheque cheque, long userId)
    {
        // The cheque is required, but the session is used without any check.
        ArgumentNullException.ThrowIfNull(cheque);

        // Zero is rejected along with negatives, since a cheque for nothing cannot be traced or
        // settled.
        if (cheque.Amount <= 0m)
        {
            throw new DomainException("cheque_amount_required", ChequeMessages.NeedsAmount, "amount");
        }
        if (DartText.IsBlank(cheque.ChequeNumber))
        {
            throw new DomainException(
                "cheque_number_required", ChequeMessages.NeedsNumber, "chequeNumber");
        }

        // The trimmed number is what gets stored and matched, so a trailing space cannot slip a
        // duplicate past the check below.
        var chequeNumber = DartText.Trim(cheque.ChequeNumber);

        // The same printed number cannot be held twice while it is still outstanding. Once it has
        // been cleared or returned, the number is free again.
        if (session.QuerySingleOrDefault(
                "SELECT id FROM cheques WHERE cheque_number = @number AND status IN (@inHand, @endorsed) LIMIT 1",
                new { number = chequeNumber, inHand = "in_hand", endorsed = "endorsed" })
            is not null)
        {
            // Bounced and cleared rows do not block a new entry, so the same number can appear
            // several times in the table.
            throw new DomainException(
                "cheque_duplicate",
                ChequeMessages.AlreadyOutstanding(cheque.ChequeNumber),
                "chequeNumber");
        }

        // One timestamp is taken from the posting clock so that created_at agrees with the
        // ledger's notion of now.
        var now = LedgerPosting.Now(session);

        // Every cheque starts in hand with no settlement, account, endorsement or bounce fields
        // set; the lifecycle methods fill those in later.
        var id = session.Insert(
            """
            INSERT INTO cheques (cheque_number, bank_name, cheque_date, amount, party_type, party_id, party_name, source_type,
              source_id, status, received_date, settled_as, settled_date, account_id, endorsed_to_supplier_id, endorsed_date,
              bounce_reason, notes, created_by, created_at, updated_at)
            VALUES (@number, @bank, @chequeDate, @amount, @partyType, @partyId, @partyName, @sourceType,
              @sourceId, @status, @received, NULL, NULL, NULL, NULL, NULL,
              NULL, @notes, @userId, @now, NULL)
            """,
            new
            {
                number = chequeNumber,
                bank = cheque.BankName,
                chequeDate = cheque.ChequeDate is { } dated ? LegacyDates.ToIso(dated) : null,
                amount = Dec.ToReal(cheque.Amount),
                partyType = cheque.PartyType,
                partyId = cheque.PartyId,
                partyName = cheque.PartyName,
                sourceType = cheque.SourceType,
                sourceId = cheque.SourceId,
                status = "in_hand",
                received = LegacyDates.ToIso(cheque.ReceivedDate),
                notes = cheque.Notes,
                userId,
                now,
            });

        return new ChequeFiled(id, RowIdentity.For(session, "cheques", id));
    }

    /// <summary>
    /// Mark a cheque as settled — it was deposited, and the amount has now landed. Books the
    /// payment the same way any other payment of that kind would: settling a sale for a customer
    /// cheque, a recovery against the shop's account for a shop cheque.
    /// </summary>
    /// <param name="asAccount">The bank the amount landed in. When given, the cash lands there (a bank deposit or transfer); when omitted it came in as cash.</param>
    public static ChequeChange MarkCleared(
        DbSession session, long chequeId, long userId, long? asAccount = null, DateTime? on = null)
    {
        var cheque = Require(session, chequeId);
        // Only an in-hand cheque can be cleared here; an endorsed one has to go through
        // MarkEndorsedCleared, so the supplier payment is not skipped.
        if (!cheque.IsInHand)
        {
            throw new DomainException(
                "cheque_not_in_hand", ChequeMessages.ClearOnlyInHand(cheque.Status), null);
        }

        // When no date is given, the settlement is dated by the local clock, while updated_at
        // still comes from the posting clock.
        var settledOn = on ?? session.Database.Clock.LocalNow;

        // A cheque set against a booking advance belongs on that booking's bill, not on open sales
        // — settling sales here would mark the customer's bills paid with money that is really the
        // advance, leaving the booking's bill unable to make good what it owed.
        var openBooking = OpenBookingOf(session, cheque);

        // With an account the cheque is booked as a cheque payment into that bank; without one it
        // is booked as cash, and settled_as below records "cash" or "account" to match.
        var (customer, shop) = SettleParty(
            session,
            cheque,
            Description(cheque),
            userId,
            method: asAccount is null ? "Cash" : "Cheque",
            accountId: asAccount,
            when: settledOn,
            settlesOpenBills: openBooking is null);

        // The party's recovery is still written when a booking is open; only the allocation
        // against open bills is held back, and the amount goes onto the booking's advance instead.
        var advanceRaised = RaiseBookingAdvance(session, cheque, openBooking);

        session.Execute(
            "UPDATE cheques SET status = @status, settled_as = @settledAs, settled_date = @settledDate, account_id = @asAccount, updated_at = @now WHERE id = @chequeId",
            new
            {
                status = "cleared",
                settledAs = asAccount is null ? "cash" : "account",
                settledDate = LegacyDates.ToIso(settledOn),
                asAccount,
                now = LedgerPosting.Now(session),
                chequeId,
            });

        // BookingAdvanceRaised is null when there is no open booking or when AddAdvance reports
        // false.
        return Changed(session, cheque, "cleared", customerRecovery: customer, shopRecovery: shop) with { BookingAdvanceRaised = advanceRaised };
    }

    /// <summary>
    /// Mark a cheque as bounced — the bank returned it unpaid.
    /// </summary>
    public static ChequeChange MarkBounced(
        DbSession session, long chequeId, long userId, string? reason = null, DateTime? on = null)
    {
        var cheque = Require(session, chequeId);
        // Outstanding covers both in hand and endorsed, so an endorsed cheque can also bounce; its
        // supplier gets no payment and the party no recovery.
        if (!cheque.IsOutstanding)
        {
            throw new DomainException(
                "cheque_not_outstanding", ChequeMessages.AlreadySettled(cheque.Status), null);
        }

        // A bounced cheque was not paid, so nothing is written against any account.
        session.Execute(
            "UPDATE cheques SET status = @status, bounce_reason = @reason, settled_date = @settledDate, updated_at = @now WHERE id = @chequeId",
            new
            {
                status = "bounced",
                reason = DartText.IsBlank(reason) ? null : DartText.Trim(reason),
                settledDate = LegacyDates.ToIso(on ?? session.Database.Clock.LocalNow),
                now = LedgerPosting.Now(session),
                chequeId,
            });

        return Changed(session, cheque, "bounced");
    }

    /// <summary>Record that the cheque was given on to a supplier.</summary>
    public static ChequeChange Endorse(
        DbSession session, long chequeId, long supplierId, long userId, DateTime? on = null)
    {
        var cheque = Require(session, chequeId);
        // Only in hand: a cheque that is cleared, bounced or already endorsed cannot be endorsed
        // again.
        if (!cheque.IsInHand)
        {
            throw new DomainException(
                "cheque_not_in_hand", ChequeMessages.EndorseOnlyInHand, null);
        }

        // Nothing is booked at endorsement. The party and supplier are only settled once the
        // cheque clears downstream.
        session.Execute(
            "UPDATE cheques SET status = @status, endorsed_to_supplier_id = @supplierId, endorsed_date = @endorsedDate, updated_at = @now WHERE id = @chequeId",
            new
            {
                status = "endorsed",
                supplierId,
                endorsedDate = LegacyDates.ToIso(on ?? session.Database.Clock.LocalNow),
                now = LedgerPosting.Now(session),
                chequeId,
            });

        return Changed(session, cheque, "endorsed");
    }

    /// <summary>
    /// Mark an endorsed cheque as cleared downstream. Settles the party that gave it, and records
    /// the cheque's amount as a cheque payment to the supplier it was given to.
    /// </summary>
    public static ChequeChange MarkEndorsedCleared(
        DbSession session, long chequeId, long userId, DateTime? on = null)
    {
        var cheque = Require(session, chequeId);
        if (!cheque.IsEndorsed)
        {
            throw new DomainException(
                "cheque_not_endorsed", ChequeMessages.NotEndorsed, null);
        }

        // An endorsed row with no supplier id is refused before anything is written, so a
        // half-done settlement is never left behind.
        if (cheque.EndorsedToSupplierId is not { } supplierId)
        {
            throw new DomainException(
                "cheque_no_supplier", ChequeMessages.NoSupplier, null);
        }

        var clearedOn = on ?? session.Database.Clock.LocalNow;
        var description = Description(cheque);

        // A cheque set against a booking advance settles that booking's bill rather than open
        // sales, as when it is cleared directly.
        var openBooking = OpenBookingOf(session, cheque);

        // The method is always "Cheque" with no account, because the money never passed through
        // the shop's own bank.
        var (customer, shop) = SettleParty(
            session,
            cheque,
            description + " (given to supplier)",
            userId,
            method: "Cheque",
            accountId: null,
            when: clearedOn,
            settlesOpenBills: openBooking is null);

        var advanceRaised = RaiseBookingAdvance(session, cheque, openBooking);

        // The supplier payment is the full cheque amount, so the party's recovery and the
        // supplier's payment always match.
        var payment = SupplierPaymentRepository.AddPayment(
            session,
            supplierId,
            cheque.Amount,
            description + " — from " + (cheque.PartyName ?? "customer"),
            userId,
            clearedOn,
            "Cheque");

        // account_id is left untouched here; settled_as "endorsed" marks the third way a cheque
        // can clear.
        session.Execute(
            "UPDATE cheques SET status = @status, settled_as = @settledAs, settled_date = @settledDate, updated_at = @now WHERE id = @chequeId",
            new
            {
                status = "cleared",
                settledAs = "endorsed",
                settledDate = LegacyDates.ToIso(clearedOn),
                now = LedgerPosting.Now(session),
                chequeId,
            });

        return Changed(session, cheque, "cleared", customerRecovery: customer, shopRecovery: shop, supplierPayment: payment) with { BookingAdvanceRaised = advanceRaised };
    }

    /// <summary>The open booking a cheque was handed over against, when that is what it secures; otherwise null.</summary>
    private static long? OpenBookingOf(DbSession session, Cheque cheque)
    {
        // Only cheques whose source is "booking" with a source id are checked. A booking that is
        // no longer Open gives null, and the cheque then settles open bills as usual.
        if (cheque.SourceType != "booking" || cheque.SourceId is not { } bookingId)
        {
            return null;
        }

        return session.QuerySingleOrDefault(
            "SELECT id FROM bookings WHERE id = @bookingId AND status = 'Open'", new { bookingId })
            is not null
                ? bookingId
                : null;
    }

    /// <summary>
    /// Raise <paramref name="openBooking"/>'s advance by the cheque's amount — the part of
    /// clearing that writes against the booking, done once for either clearing path and never
    /// when the cheque was not set against a booking at all.
    /// </summary>
    private static long? RaiseBookingAdvance(DbSession session, Cheque cheque, long? openBooking)
    {
        // A false result from AddAdvance is treated the same as no booking, so nothing is reported
        // for replication.
        if (openBooking is not { } bookingId || !BookingRepository.AddAdvance(session, bookingId, cheque.Amount))
        {
            return null;
        }

        return bookingId;
    }

    /// <summary>
    /// The description a settlement is written against: the cheque's number and, when known, its bank.
    /// </summary>
    public static string Description(Cheque cheque)
    {
        ArgumentNullException.ThrowIfNull(cheque);

        // A null or empty bank leaves just "Cheque " and the number, for example "Cheque 123456 ·
        // City Bank" against "Cheque 123456".
        return "Cheque " + cheque.ChequeNumber + (string.IsNullOrEmpty(cheque.BankName) ? string.Empty : " · " + cheque.BankName);
    }

    private static (RecoveryRecorded? Customer, ShopRecoveryWrite? Shop) SettleParty(
        DbSession session,
        Cheque cheque,
        string description,
        long userId,
        string method,
        long? accountId,
        DateTime when,
        bool settlesOpenBills = true)
    {
        // Any party type other than customer or shop throws after the party has been looked up but
        // before any write, so an unsupported cheque is left unchanged.
        switch (cheque.PartyType)
        {
            case "customer":
                return (RecoveryPosting.Record(session, new RecoveryRequest(
                    cheque.PartyId,
                    cheque.Amount,
                    description,
                    userId,
                    method,
                    accountId,
                    settlesOpenBills,
                    when)), null);

            case "shop":
                return (null, ShopRecoveryEquivalent.Record(
                    session, cheque.PartyId, cheque.Amount, description, when, userId, method, accountId));

            default:
                throw new DomainException(
                    "cheque_party_unsupported", ChequeMessages.PartyUnsupported(cheque.PartyType), null);
        }
    }

    private static Cheque Require(DbSession session, long chequeId) =>
        ChequeRepository.GetById(session, chequeId)
        ?? throw new DomainException("cheque_missing", ChequeMessages.Missing, null);

    /// <summary>
    /// The previous status comes from the row read before the update, and the booking advance is
    /// added by the callers using with.
    /// </summary>
    private static ChequeChange Changed(
        DbSession session,
        Cheque before,
        string status,
        RecoveryRecorded? customerRecovery = null,
        ShopRecoveryWrite? shopRecovery = null,
        SupplierPaymentWrite? supplierPayment = null) =>
        new(before.Id, RowIdentity.For(session, "cheques", before.Id), before.Status, status, customerRecovery, shopRecovery, supplierPayment);
}
