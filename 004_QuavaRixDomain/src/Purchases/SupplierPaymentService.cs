using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// "Payment" to a supplier — the money-out leg of a consignment. Whatever part of the amount isn't applied against the consignment becomes an
/// advance held by us, which the next consignment's freight and commission are taken from automatically.
/// </summary>
/// <remarks>
/// Three callers, different moves: <see cref="Pay"/> (a money-out — <see cref="AppAction.ManageSuppliers"/>), <see cref="PayFromPaymentsScreen"/>
/// (records a payment we made), and <see cref="ReceiveFromPaymentsScreen"/> (the reverse —
/// records money received from a supplier under <see cref="AppAction.CollectRecovery"/>; cheque refused, bank
/// transfer kept). All of them go through <see cref="SupplierPaymentRepository.AddPayment"/>.
/// </remarks>
public sealed class SupplierPaymentService(AgroDatabase database)
{
    /// <summary>
    /// Shown as the error text when a supplier cheque is refused in ReceiveFromPaymentsScreen; the
    /// code is "supplier_cheque_in" and the field is payment_mode.
    /// </summary>
    public const string SupplierChequeRefused = "A cheque from a supplier cannot be tracked in the register — record it as a bank transfer once it has cleared.";
    public const string AmountRequired = "Enter an amount above zero.";

    /// <summary>
    /// The description stored when the payment dialog's reference box is left blank.
    /// </summary>
    /// <remarks>
    /// This is what goes in <c>supplier_ledger.particulars</c> — and so what appears on the supplier's record as the direct pay-in line.
    /// Blank reads as a bug; <c>Payment received</c> ties it back to the button the operator pressed.
    /// </remarks>
    public const string DialogDefaultDescription = "Payment received";

    // ---------------------------------------------------------------- Pay (bill screen) ---------------------------------------------------------------

    public SupplierPaymentWrite Pay(
        PartyActor actor,
        long supplierId,
        decimal amount,
        string description,
        DateTime? paidOn = null,
        string paymentMode = "Cash",
        long? accountId = null)
    {
        // Unlike the two screen entry points, a blank description goes through as an empty string
        // here; only the trim is applied.
        return Record(actor, AppAction.ManageSuppliers, supplierId, amount, DartText.Trim(description), paidOn, paymentMode, accountId);
    }

    // ---------------------------------------------------------------- Supplier Payments dialog ---------------------------------------------------------------

    /// <summary>
    /// Money-out recorded from the "Supplier Payments" screen.
    /// </summary>
    /// <remarks>
    /// For a supplier with nothing outstanding the whole amount becomes an ADVANCE held with us (that's the <c>amount - currentBalance</c>
    /// fully-excess case the screen confirms with "Advance payment"), and it comes off the next consignment automatically.
    /// </remarks>
    public SupplierPaymentWrite PayFromPaymentsScreen(
        PartyActor actor,
        long supplierId,
        decimal amount,
        string note,
        DateTime date,
        string paymentMode = "Cash",
        long? accountId = null)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // ManageSuppliers is checked here, and Record checks CollectRecovery after it, so the
        // caller needs both actions.
        PurchaseService.Require(actor, AppAction.ManageSuppliers);

        string particulars = DartText.Trim(note);
        return Record(
            actor,
            AppAction.CollectRecovery,
            supplierId,
            amount,
            particulars.Length == 0 ? "Payment made" : particulars,
            date,
            paymentMode,
            accountId);
    }

    /// <summary>
    /// Money received — a return or deposit from the supplier — recorded via <see cref="AppAction.CollectRecovery"/>.
    /// </summary>
    /// <remarks>
    /// Stored with the sign reversed; a cheque is refused while the cheque module is on — bank transfer
    /// stays, being a transfer.
    /// </remarks>
    public SupplierPaymentWrite ReceiveFromPaymentsScreen(
        PartyActor actor,
        long supplierId,
        decimal amount,
        string note,
        DateTime date,
        string paymentMode = "Cash",
        long? accountId = null)
    {
        ArgumentNullException.ThrowIfNull(actor);
        PurchaseService.Require(actor, AppAction.CollectRecovery); // writes our ledger → ask, don't assume
        PurchaseService.Require(actor, AppAction.ManageSuppliers); // dialogue is about supplier — ask, don't assume

        // This is an exact string match, so only the canonical "Cheque" spelling triggers the
        // check.
        if (paymentMode == PaymentMethods.Cheque)
        {
            // Only the exact stored text "true" counts as enabled. A missing setting, or any other
            // value, lets the cheque through.
            string raw = database.Read(s => SettingsRepository.Get(s, "cheque_enabled"));
            if (raw == "true")
            {
                throw new DomainException("supplier_cheque_in", SupplierChequeRefused, field: "payment_mode");
            }
        }

        string particulars = DartText.Trim(note);
        return Record(
            actor,
            AppAction.CollectRecovery,
            supplierId,
            amount,
            particulars.Length == 0 ? DialogDefaultDescription : particulars,
            date,
            paymentMode,
            accountId,
            received: true);
    }

    /// <summary>
    /// A negative supplier balance means credit held with them. For example, -250 shows "Advance
    /// already with them: 250", while -0.005 falls under the 0.01 threshold and shows as
    /// outstanding.
    /// </summary>
    public static SupplierStanding DialogStanding(decimal supplierBalance)
    {
        decimal advance = supplierBalance < 0 ? -supplierBalance : 0m;
        return advance > 0.01m
            ? new SupplierStanding("Advance already with them:", advance, IsAdvance: true)
            : new SupplierStanding("Outstanding Balance:", supplierBalance, IsAdvance: false);
    }

    /// <summary>
    /// The calendar range the payment dialog's picker is limited to. Five years of back-dating is plenty — and lets a typo in the year
    /// (2035 for 2025, say) be caught at the picker rather than recorded against tomorrow.
    /// </summary>
    public static (DateOnly Earliest, DateOnly Latest) DateRange(DateOnly today)
    {
        // The earliest date is always 1 January, five years back. For a today of 2025-06-14, that
        // gives 2020-01-01 through 2025-06-14.
        return (new DateOnly(today.Year - 5, 1, 1), today);
    }
    
    /// <summary>
    /// The instant a picked calendar day resolves to.
    /// </summary>
    /// <remarks>
    /// The time-of-day is the moment of saving, not midnight — so two payments in the same row are still told apart.
    /// </remarks>
    public static DateTime BackDated(DateOnly picked, DateTime now)
    {
        // Seconds are the finest part kept. Milliseconds and Kind are dropped, so the result has
        // an unspecified Kind.
        return new DateTime(picked.Year, picked.Month, picked.Day, now.Hour, now.Minute, now.Second);
    }

    // ---------------------------------------------------------------- view-model logic ---------------------------------------------------------------

    /// <summary>
    /// The supplier summary card's balance line.
    /// </summary>
    /// <remarks>
    /// Either what's outstanding or — when the account is in credit — an advance already with them (<see cref="SupplierStanding.IsHeldCredit"/>).
    /// </remarks>
    public static SupplierStanding PaymentsScreenStanding(Supplier supplier)
    {
        ArgumentNullException.ThrowIfNull(supplier);
        // The branch depends on supplier.HasAdvance, not on the sign of any amount computed here.
        return !supplier.HasAdvance
            ? new SupplierStanding("You owe", supplier.Payable, IsAdvance: false)
            : new SupplierStanding("Advance with them", supplier.AdvanceHeld, IsAdvance: true);
    }

    /// <summary>
    /// What the operator is shown before money is paid in beyond what is outstanding, or <c>null</c> if the payment is a straight clear of the balance.
    /// </summary>
    /// <remarks>
    /// A supplier the operator owes needs no question; overpayment must be confirmed.
    /// The fully-excess case is confirmed as an advance payment, with the sentence naming what happens to the money, where it will be settled.
    /// </remarks>
    public static AdvanceConfirmation? ConfirmationFor(decimal currentBalance, decimal amount)
    {
        // Anything up to one paisa over the balance counts as a straight clear. For example, a
        // balance of 100 with an amount of 100.01 needs no confirmation.
        if (amount <= currentBalance + 0.01m)
        {
            return null;
        }

        // At or below 0.01 outstanding, the whole amount is the advance. Otherwise only the excess
        // is, e.g. owing 300 and paying 500 leaves 200 held.
        bool fullyExcess = currentBalance <= 0.01m;
        string detail = fullyExcess
            ? "Nothing is outstanding to this supplier, so the whole " + LegacyFormatters.Currency(amount)
                                                                      + " will be held as an advance with them. It comes off the next consignment automatically."
            : $"You owe {LegacyFormatters.Currency(currentBalance)}. That will be cleared and the extra {LegacyFormatters.Currency(amount - currentBalance)} held as an advance against the next consignment.";

        return new AdvanceConfirmation(
            Title: fullyExcess ? "Advance payment" : "More than is outstanding",
            Message: detail,
            ConfirmLabel: fullyExcess ? "Pay advance" : "Pay",
            CancelLabel: "Change amount");
    }

    // ---------------------------------------------------------------- data ---------------------------------------------------------------

    private SupplierPaymentWrite Record(
        PartyActor actor,
        AppAction route,
        long supplierId,
        decimal amount,
        string description,
        DateTime? paidOn,
        string paymentMode,
        long? accountId,
        bool received = false)
    {
        ArgumentNullException.ThrowIfNull(actor);
        PurchaseService.Require(actor, route);
        // Zero and negative amounts are refused before anything is written. Direction comes only
        // from the received flag, never from the sign of amount.
        if (amount <= 0)
        {
            throw new DomainException("amount_required", AmountRequired, field: "amount");
        }

        // The payment row and its event are written through the same database.Write call, inside
        // one lambda.
        return database.Write(s =>
        {
            SupplierPaymentWrite payment = SupplierPaymentRepository.AddPayment(
                s,
                supplierId,
                received ? -amount : amount,
                description,
                actor.UserId,
                paidOn,
                paymentMode,
                accountId);

            // No event is appended when AddPayment returns null, and the null is passed back to
            // the caller.
            if (payment is not null)
            {
                PurchaseEvents.AppendSupplierPayment(s, payment);
            }

            return payment;
        });
    }
}
