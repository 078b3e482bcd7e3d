namespace QuavaRix.Domain.Wholesale;

using System;
using System.Data.Common;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;

/// <summary>
/// What is sold to a shop is owed to us, and a slip in the book is put in
/// the money's hand. One service carries the shop khata — recovery,
/// cheque and payment.
///
/// Each posting method re-proves SellWholesale before it opens a session.
/// </summary>
public sealed class ShopKhataService
{
    /// <summary>
    /// The earliest date that may be entered; a date after today is
    /// refused as well.
    /// </summary>
    public static readonly DateOnly FirstPickableDate = new(2020, 1, 1);

    public const string ShopNotFoundMessage = "That shop no longer exists.";
    public const string DateOutOfRange =
        "Choose a date from 1 January 2020 up to today.";
    public const string MethodNotOffered =
        "Choose a payment method from the list.";
    public const string ChequeGoesToRegister =
        "A cheque is not money yet. File it in the cheque register; "
        + "the khata moves when it clears.";

    private readonly AgroDatabase _database;

    public ShopKhataService(AgroDatabase database)
    {
        _database = database;
    }

    /// <summary>One shop's khata, oldest first, and its balance.</summary>
    public ShopStatement Statement(UserAccount? user, Permissions? permissions, long shopId)
    {
        // Reading a statement needs the same SellWholesale right as posting.
        Require(user, permissions);
        return _database.Read(session => LedgerStatements.Shop(session, shopId));
    }

    /// <summary>
    /// Money in from a shop. A refused amount (zero or negative) is not an
    /// error, so the screen can hand over whatever it parsed and learn from
    /// the null that nothing was taken.
    /// </summary>
    public ShopReceiveResult? Receive(
        UserAccount? user,
        Permissions? permissions,
        long shopId,
        decimal amount,
        string? note = null,
        string? receivedBy = null,
        string paymentMode = "Cash",
        long? accountId = null,
        DateTime? paidOn = null)
    {
        Require(user, permissions);

        // Zero or negative returns null before the method, shop or date is checked, so a bad
        // method with a zero amount is never reported.
        if (amount <= 0m)
        {
            return null;
        }

        RequireMethod(paymentMode);

        return _database.Write(session =>
        {
            var shop = ShopRepository.GetById(session, shopId)
                ?? throw new DomainException("shop_not_found", ShopNotFoundMessage);

            // The date is checked inside the write session so the same session's clock decides
            // "today"; a null date skips the check and the posting keeps its own default.
            RequireDate(session, paidOn);

            // A cheque is not money yet: while the cheque module is on, the
            // operator files it in the cheque register, and the khata moves
            // when it clears.
            if (paymentMode == "Cheque" && ChequeService.IsEnabled(session))
            {
                throw new DomainException("cheque_goes_to_register", ChequeGoesToRegister, "paymentMode");
            }

            var trimmedNote = DartText.Trim(note);

            // A blank or whitespace note becomes "Recovery received", while the slip below gets
            // null for it instead.
            var recorded = ShopKhataPosting.RecordRecovery(
                session, shopId, amount,
                trimmedNote.Length == 0 ? "Recovery received" : trimmedNote,
                paidOn, user!.Id, paymentMode,
                Banking.AccountPosting.ResolveAccount(session, accountId, paymentMode));

            var trimmedReceivedBy = DartText.Trim(receivedBy);
            // The slip's previous due is the balance read before the recovery was posted, so a
            // shop owing 5,000 that pays 2,000 prints 5,000 due and 2,000 paid.
            var slip = new ShopReceiptSlip(
                shop.ShopName,
                ShopKhataView.SlipDetail(shop),
                shop.Balance,
                amount,
                trimmedReceivedBy.Length == 0 ? null : trimmedReceivedBy,
                trimmedNote.Length == 0 ? null : trimmedNote);

            // The outbox row is appended in the same write as the posting, so both commit or
            // neither does.
            Outbox.Append(session, "shop_recovery.recorded",
                "shop_recovery", recorded.LedgerUuid,
                WholesaleEvents.ShopMoneyPayload(session, recorded));

            return new ShopReceiveResult(recorded, slip);
        });
    }

    /// <summary>
    /// A cheque from a shop, filed into the cheque register — not posted to
    /// the khata. Cheque-on only, and a zero or negative amount is refused.
    /// The khata moves when the register clears the cheque.
    /// </summary>
    public ChequeFiled ReceiveCheque(
        UserAccount? user,
        Permissions? permissions,
        long shopId,
        decimal amount,
        string? note,
        ChequeDetailsInput details,
        DateTime? receivedOn = null)
    {
        Require(user, permissions);
        ArgumentNullException.ThrowIfNull(details);

        // Unlike Receive and Pay, a cheque with no positive amount throws rather than returning
        // null, since nothing is filed.
        if (amount <= 0m)
        {
            throw new DomainException("cheque_amount_required", "A cheque needs an amount.", "amount");
        }

        return _database.Write(session =>
        {
            var shop = ShopRepository.GetById(session, shopId)
                ?? throw new DomainException("shop_not_found", ShopNotFoundMessage);

            // The date check runs before the module check, so an out-of-range date is reported
            // even when cheques are off.
            RequireDate(session, receivedOn);

            if (!ChequeService.IsEnabled(session))
            {
                throw new DomainException(
                    "cheques_off",
                    "Cheques are switched off. Turn on the Cheque Module in Settings first.");
            }

            var trimmedNote = DartText.Trim(note);
            var filed = ChequeRegister.Receive(
                session,
                new NewCheque(
                    DartText.Trim(details.Number),
                    DartText.IsBlank(details.Bank) ? null : DartText.Trim(details.Bank),
                    details.ChequeDate?.ToDateTime(TimeOnly.MinValue),
                    amount,
                    "shop",
                    shop.Id,
                    shop.ShopName,
                    "payment",
                    null,
                    receivedOn ?? session.Database.Clock.LocalNow,
                    ChequeService.JoinNotes(
                        trimmedNote.Length == 0 ? "Payment received" : trimmedNote,
                        DartText.IsBlank(details.Notes) ? null : DartText.Trim(details.Notes))),
                user!.Id);

            ChequeEvents.AppendRegistered(session, filed, "payment");

            return filed;
        });
    }

    /// <summary>
    /// Money out to a shop. A refused amount is not an error, so the screen
    /// can hand over whatever it parsed and learn from the null that
    /// nothing was taken.
    /// </summary>
    public ShopMoneyRecorded? Pay(
        UserAccount? user,
        Permissions? permissions,
        long shopId,
        decimal amount,
        string? note = null,
        string paymentMode = "Cash",
        long? accountId = null,
        DateTime? paidOn = null)
    {
        Require(user, permissions);

        if (amount <= 0m)
        {
            return null;
        }

        RequireMethod(paymentMode);

        return _database.Write(session =>
        {
            var shop = ShopRepository.GetById(session, shopId)
                ?? throw new DomainException("shop_not_found", ShopNotFoundMessage);

            RequireDate(session, paidOn);

            var trimmedNote = DartText.Trim(note);
            var recorded = ShopKhataPosting.RecordPayment(
                session, shopId, amount,
                trimmedNote.Length == 0 ? "Payment made" : trimmedNote,
                paidOn, user!.Id, paymentMode,
                Banking.AccountPosting.ResolveAccount(session, accountId, paymentMode));

            Outbox.Append(session, "shop_payment.recorded",
                "shop_payment", recorded.LedgerUuid,
                WholesaleEvents.ShopMoneyPayload(session, recorded));

            return recorded;
        });
    }

    private static void RequireMethod(string paymentMode)
    {
        // The method must match an entry in PaymentMethods.All exactly; case or spacing
        // differences are refused.
        if (!PaymentMethods.All.Contains(paymentMode))
        {
            throw new DomainException("method_not_offered", MethodNotOffered, "paymentMode");
        }
    }

    // The date is checked against the device's clock.
    private static void RequireDate(DbSession session, DateTime? paidOn)
    {
        // A missing date is allowed and left to the posting to default.
        if (paidOn is not { } cheque)
        {
            return;
        }

        var on = DateOnly.FromDateTime(cheque);

        // Both ends are inclusive and compared as whole days, so any time of day today passes; for
        // example 1 January 2020 at 23:59 passes and 31 December 2019 does not.
        if (on < FirstPickableDate || on > DateOnly.FromDateTime(session.Database.Clock.LocalNow))
        {
            throw new DomainException("date_out_of_range", DateOutOfRange, "date");
        }
    }

    private static void Require(UserAccount? user, Permissions? permissions)
    {
        // Missing permissions is a caller error and throws; a missing user is a denial like any
        // refused user.
        ArgumentNullException.ThrowIfNull(permissions);

        if (user is null || !permissions.Can(user, AppAction.SellWholesale))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.SellWholesale));
        }
    }
}

/// <summary>The receipt slip for money received from a shop.</summary>
public sealed record ShopReceiptSlip(
    string PartyName,
    string PartyDetail,
    decimal PreviousDue,
    decimal PaidNow,
    string? ReceivedBy,
    string? Note);

/// <summary>The money posted and the receipt the book hands back.</summary>
public sealed record ShopReceiveResult(ShopMoneyRecorded Recorded, ShopReceiptSlip Slip);
