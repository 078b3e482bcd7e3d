using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Core;

namespace QuavaRix.Domain.Cheques;

/// <summary>
/// The use cases: file a cheque collected on a sale, receive one against a customer's debt or from
/// the Payments screen, clear, bounce or endorse one.
///
/// <para>
/// Receiving a cheque on a recovery or a payment is refused while the module is switched off, and
/// a supplier's cheque is refused outright — it is recorded as a bank transfer once it has cleared.
/// </para>
///
/// <para>
/// Every change also appends its <c>cheque.*</c> outbox event, and a cleared cheque that raised a
/// booking advance appends <c>booking.advance_added</c> — <see cref="BookingEvents"/>.
/// </para>
/// </summary>
public sealed class ChequeService(AgroDatabase database)
{
    // ── Settings ────────────────────────────────────────────────────────────────

    /// <summary>Is the cheque register operating? Reads the <c>cheque_enabled</c> setting.</summary>
    public bool IsEnabled() => database.Read(IsEnabled);

    /// <summary>Same answer, computed inside an existing session.</summary>
    public static bool IsEnabled(DbSession session) =>
        SettingsRepository.Get(session, "cheque_enabled") == "true";

    /// <summary>The refusal for switching the module off over these numbers, or <c>null</c>.</summary>
    public string? TurnOffRefusal() =>
        database.Read(s => ChequeRegisterRules.TurnOffRefusal(ChequeRepository.OutstandingTotals(s)));

    /// <summary>Switch the module on or off — refused while there is money still tracked in it.</summary>
    public void SetModuleEnabled(UserAccount user, Permissions permissions, bool enabled)
    {
        // The permission check runs before any session opens, so a refused user never reaches the
        // database.
        Require(user, permissions, AppAction.ManageSettings);

        database.Write(s =>
        {
            // The outstanding totals are read inside the same write that flips the setting, so a
            // cheque filed between a separate check and this write cannot slip past the refusal.
            if (!enabled && ChequeRegisterRules.TurnOffRefusal(ChequeRepository.OutstandingTotals(s)) is { } why)
                throw new DomainException("cheques_outstanding", why);

            // Stored as the literal text "true" or "false"; IsEnabled compares against "true", so
            // any other stored value reads as switched off.
            SettingsRepository.Set(s, "cheque_enabled", enabled ? "true" : "false");
        });
    }

    // ── Filing ──────────────────────────────────────────────────────────────────

    /// <summary>Collect a customer's cheque as part payment of a sale.</summary>
    public ChequeFiled FileFromSale(UserAccount user, Permissions permissions, ChequeToFile cheque)
    {
        // Filing from a sale skips RequireModule: a cheque collected at the till is filed even
        // while the module is off, unlike recovery and payment receipts.
        ArgumentNullException.ThrowIfNull(cheque);
        Require(user, permissions, AppAction.Sell);

        return database.Write(s =>
        {
            // A default ChequeDate means no date was given and is stored as null; a blank bank
            // name is stored as null rather than as an empty string.
            var change = ChequeRegister.Receive(
                s,
                new NewCheque(
                    ChequeNumber: cheque.ChequeNumber,
                    BankName: DartText.IsBlank(cheque.BankName) ? null : DartText.Trim(cheque.BankName),
                    ChequeDate: cheque.ChequeDate == default ? null : cheque.ChequeDate.ToDateTime(TimeOnly.MinValue),
                    Amount: cheque.Amount,
                    PartyType: "customer",
                    PartyId: cheque.CustomerId,
                    PartyName: cheque.PartyName,
                    SourceType: "sale",
                    SourceId: cheque.SaleId,
                    ReceivedDate: s.Database.Clock.LocalNow,
                    Notes: cheque.Notes),
                userId: cheque.UserId ?? user.Id);

            // The outbox event is appended in the same write as the cheque, so both are committed
            // together or neither is.
            ChequeEvents.AppendRegistered(s, change, via: "sale");
            return change;
        });
    }

    /// <summary>Take a customer's cheque against a debt.</summary>
    public ChequeFiled ReceiveFromRecovery(
        UserAccount user, Permissions permissions, RecoveryChequeInput input,
        RecoveryEntryPoint via = RecoveryEntryPoint.RecoveryScreen)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Which permission applies depends on the entry point: the customers list needs
        // CollectRecovery, the recovery screen needs ManageCheques.
        Require(user, permissions,
            via == RecoveryEntryPoint.CustomersList ? AppAction.CollectRecovery : AppAction.ManageCheques);
        // Zero and negative amounts are refused here, before the write opens; ReceiveFromPayments
        // applies no such check of its own.
        if (input.Amount <= 0)
            throw new DomainException("amount_invalid", "Enter a valid amount", field: "amount");

        // The dialog details are normalised outside the write, so a null details object throws
        // before any session is opened.
        var details = Dialog(input.Details);
        var desc = DartText.Trim(input.Note);

        return database.Write(s =>
        {
            RequireModule(s);
            // The customer is looked up inside the write, so the name stored on the cheque is the
            // one current at the moment of filing.
            var customer = CustomerRepository.GetById(s, input.CustomerId)
                ?? throw new DomainException("customer_missing", "That customer no longer exists.");

            var change = ChequeRegister.Receive(
                s,
                new NewCheque(
                    ChequeNumber: details.Number,
                    BankName: details.Bank,
                    ChequeDate: details.Date,
                    Amount: input.Amount,
                    PartyType: "customer",
                    PartyId: customer.Id,
                    PartyName: customer.Name,
                    SourceType: "recovery",
                    SourceId: null,
                    ReceivedDate: s.Database.Clock.LocalNow,
                    Notes: JoinNotes(desc, details.Note)),
                userId: user.Id);

            ChequeEvents.AppendRegistered(s, change, via: "recovery");
            return change;
        });
    }

    /// <summary>Take a party cheque from the Payments screen — from a customer or a shop.</summary>
    public ChequeFiled ReceiveFromPayments(UserAccount user, Permissions permissions, PaymentsChequeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        Require(user, permissions, AppAction.CollectRecovery);

        // A supplier's cheque is refused before any cheque is filed.
        if (input.PartyType is not ("customer" or "shop"))
            throw new DomainException(
                "supplier_cheque_in",
                "A cheque from a supplier cannot be tracked in the register — record it as a bank transfer once it has cleared.",
                field: "party");

        // Only customer and shop cheques get this far; the party type decides which repository
        // supplies the name below.
        var details = Dialog(input.Details);
        var note = DartText.Trim(input.Note);
        // A blank note falls back to "Payment received", so a payment cheque always carries some
        // description.
        var desc = note.Length == 0 ? "Payment received" : note;

        return database.Write(s =>
        {
            RequireModule(s);
            // A missing customer or shop aborts the whole write, so no cheque is filed against a
            // party that has been removed.
            var partyName = input.PartyType == "customer"
                ? (CustomerRepository.GetById(s, input.PartyId)?.Name
                   ?? throw new DomainException("customer_missing", "That customer no longer exists."))
                : (ShopRepository.GetById(s, input.PartyId)?.ShopName
                   ?? throw new DomainException("shop_missing", ShopMissing));

            var party = input.PartyId;
            var name = partyName;

            // ReceivedAt comes from the input date rather than the clock, unlike the sale and
            // recovery paths.
            var change = ChequeRegister.Receive(
                s,
                new NewCheque(
                    ChequeNumber: details.Number,
                    BankName: details.Bank,
                    ChequeDate: details.Date,
                    Amount: input.Amount,
                    PartyType: input.PartyType,
                    PartyId: party,
                    PartyName: name,
                    SourceType: "payment",
                    SourceId: null,
                    ReceivedDate: input.Date,
                    Notes: JoinNotes(desc, details.Note)),
                userId: user.Id);

            ChequeEvents.AppendRegistered(s, change, via: "payment");
            return change;
        });
    }

    // ── Clearing, bouncing, endorsing ───────────────────────────────────────────

    /// <summary>Mark a received cheque cleared into <paramref name="accountId"/> — a till's shop account when omitted.</summary>
    public ChequeChange Clear(
        UserAccount user, Permissions permissions, long chequeId, long? accountId = null, bool confirmEarly = false)
    {
        Require(user, permissions, AppAction.ManageCheques);

        return database.Write(s =>
        {
            // Runs before the account check, so a not-yet-due cheque is refused with the
            // early-clear question even when the chosen account is also unusable.
            RefuseEarly(s, chequeId, confirmEarly);

            // A cheque lands only in an ACTIVE account, since a deactivated account takes no money.
            // Callers that omit it leave the cheque in the till.
            if (accountId is { } id &&
                !BankRepository.GetAccounts(s, true).Any(a => a.Id == id))
                throw new DomainException("account_unavailable", AccountUnavailable, field: "account");

            // Passing a null account leaves the cheque in the till.
            var change = ChequeRegister.MarkCleared(s, chequeId, user.Id, accountId);
            ChequeEvents.AppendStatusChanged(s, change);
            // Appended after the status event, so the booking's advance follows the clearing that
            // raised it in outbox order.
            AppendBookingAdvance(s, change);
            return change;
        });
    }

    /// <summary>Mark an endorsed cheque cleared — the bank paid the beneficiary directly, nothing came in.</summary>
    public ChequeChange ClearEndorsed(UserAccount user, Permissions permissions, long chequeId, bool confirmEarly = false)
    {
        Require(user, permissions, AppAction.ManageCheques);

        return database.Write(s =>
        {
            // Endorsed cheques go through the same not-yet-due check as received ones.
            RefuseEarly(s, chequeId, confirmEarly);

            // Endorsing moved no money, so clearing moves none and takes no till or account.
            var change = ChequeRegister.MarkEndorsedCleared(s, chequeId, user.Id);
            ChequeEvents.AppendStatusChanged(s, change);
            AppendBookingAdvance(s, change);
            return change;
        });
    }

    /// <summary>Bounce a received cheque — and reverse whatever it had done.</summary>
    public ChequeChange Bounce(UserAccount user, Permissions permissions, long chequeId, string? reason)
    {
        Require(user, permissions, AppAction.ManageCheques);

        return database.Write(s =>
        {
            // A blank reason is stored as null.
            var change = ChequeRegister.MarkBounced(
                s, chequeId, user.Id, DartText.IsBlank(reason) ? null : DartText.Trim(reason));
            ChequeEvents.AppendStatusChanged(s, change);
            return change;
        });
    }

    /// <summary>Pass a received cheque on as a supplier payment — the supplier's ledger is debited.</summary>
    public ChequeChange Endorse(UserAccount user, Permissions permissions, long chequeId, long supplierId)
    {
        Require(user, permissions, AppAction.ManageCheques);

        return database.Write(s =>
        {
            // The supplier is checked before the register changes, so an unknown supplier leaves
            // the cheque untouched.
            _ = SupplierRepository.GetById(s, supplierId)
                ?? throw new DomainException("supplier_missing", SupplierMissing, field: "supplier");

            var change = ChequeRegister.Endorse(s, chequeId, supplierId, user.Id);
            ChequeEvents.AppendStatusChanged(s, change);
            return change;
        });
    }

    // ── Shared ──────────────────────────────────────────────────────────────────

    /// <summary>A cleared cheque that raised a booking advance records it on the booking.</summary>
    private static void AppendBookingAdvance(DbSession s, ChequeChange change)
    {
        // Returns early unless the clearing raised a booking advance.
        if (change.BookingAdvanceRaised is not { } bookingId) return;

        // The amount is read back from the cheque row inside the same session; the null-forgiving
        // operator relies on the cheque having just been changed in this write.
        var amount = ChequeRepository.GetById(s, change.ChequeId)!.Amount;
        Outbox.Append(s, "booking.advance_added", "booking", RowIdentity.For(s, "bookings", bookingId),
            BookingEvents.AdvanceAddedPayload(s, bookingId, amount));
    }

    /// <summary>
    /// Blank and null parts are dropped, so ("Paid", null, "late") joins as "Paid · late" and
    /// all-blank input gives an empty string.
    /// </summary>
    public static string JoinNotes(params string?[] parts) =>
        string.Join(" · ", parts.Where(p => !DartText.IsBlank(p)));

    private static (string Number, string? Bank, DateTime? Date, string? Note) Dialog(ChequeDetailsInput details)
    {
        ArgumentNullException.ThrowIfNull(details);
        return (
            DartText.Trim(details.Number),
            DartText.IsBlank(details.Bank) ? null : DartText.Trim(details.Bank),
            details.ChequeDate?.ToDateTime(TimeOnly.MinValue),
            DartText.IsBlank(details.Notes) ? null : DartText.Trim(details.Notes));
    }

    private static void RequireModule(DbSession session)
    {
        if (!IsEnabled(session))
            throw new DomainException("cheques_off", ModuleOff);
    }

    private static void Require(UserAccount user, Permissions permissions, AppAction action)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        if (!permissions.Can(user, action))
            throw new DomainException("permission_denied", Domain.Access.Permissions.DenialReason(action));
    }

    /// <summary>
    /// The not-yet-due refusal — asked in the same write as the clearing, not from a held-open read.
    /// </summary>
    private static void RefuseEarly(DbSession s, long chequeId, bool confirmed)
    {
        // A confirmed early clearing skips the due-date question altogether.
        if (confirmed) return;
        var cheque = ChequeRepository.GetById(s, chequeId);
        // An unknown cheque id passes here; whatever the register does with it decides the
        // outcome.
        if (cheque is null) return;

        // Due dates are compared as local calendar days, with the time of day dropped.
        var today = DateOnly.FromDateTime(s.Database.Clock.LocalNow);
        if (ChequeRegisterRules.EarlyClearQuestion(cheque, today) is { } question)
            throw new DomainException("cheque_not_yet_due", question);
    }

    public const string ModuleOff = "Cheques are switched off. Turn on the Cheque Module in Settings first.";
    public const string AccountUnavailable = "That account is not available. Choose one of the shop's active accounts.";
    public const string SupplierMissing = "That supplier no longer exists.";
    public const string ShopMissing = "That shop no longer exists.";
}
