using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Sales;

/// <summary>The things money gets written for, done whole.</summary>
/// <remarks>
/// A till's draft is its cart, and posting one is <see cref="Checkout"/>;
/// a stock receipt's draft is the tray of lines on the screen, and posting
/// one is <see cref="PostDraft"/>.
/// </remarks>
public sealed class SaleService
{
    /// <summary>Why deleting a sale is impossible on the till.</summary>
    public const string DeleteDisabledMessage = "Deleting a sale is switched off in Settings.";

    private readonly AgroDatabase _database;

    public SaleService(AgroDatabase database) => _database = database;

    // ----- the counter --------------------------------------------------

    /// <summary>
    /// One sale from the till: the gates, the settlement choice, the
    /// cart's stock check, and the posting.
    /// </summary>
    public CheckoutResult Checkout(UserAccount user, Permissions permissions, PosTill till,
        CheckoutAnswers? answers = null)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(till);
        // Sell is checked before the booking check and before Settings are read, so a user without
        // Sell is refused even for a booking cart.
        Require(user, permissions, AppAction.Sell);

        // A cart tied to a booking must be written inside the Bookings transaction, so this path
        // refuses it rather than post it twice.
        if (till.Cart.State.BookingId is not null)
            throw new InvalidOperationException(
                "A booking lifting is written by the Bookings port, which calls "
                + "SaleRepository.InsertWithin in its own transaction.");

        var settings = new SettingsRepository(_database).Load();
        // Discount permission is passed in as a flag, so the gate can refuse a discounted cart
        // without knowing about users.
        var decision = CheckoutGate.Evaluate(
            till: till,
            mayGiveDiscount: permissions.Can(user, AppAction.GiveDiscount),
            chequeModule: settings.ChequeEnabled,
            answers: answers ?? CheckoutAnswers.None,
            symbol: settings.CurrencySymbol);

        // Any non-Ready decision returns with nothing written and the cart untouched, so the clerk
        // can answer the gate and retry.
        if (decision is not CheckoutDecision.Ready ready)
            return new CheckoutResult(decision, Sale: null, Promise: null, Cheque: null);

        // One transaction: the sale, its stock and khata writes, and the
        // event it pushes. The cheque and the promise are handed back for
        // the caller to file.
        var sale = Post(user, till.Cart.ToSaleDraft());

        // Cleared only AFTER Post returned: if the transaction threw, the
        // till still holds its lines and its own error says why it stopped.
        till.Cart.Clear();

        ChequeToFile? cheque = null;
        // A cheque needs a customer to be filed against, so a walk-in sale drops the cheque
        // details even when the gate collected them.
        if (ready.Cheque is { } c && sale.CustomerId is { } customer)
        {
            var noteParts = new[]
            {
                "Invoice " + sale.InvoiceNumber,
                // The clerk's own word for where the cheque is and why.
                c.Notes,
            };
            // Blank parts are skipped, so a cheque with no clerk note gets just "Invoice N" and no
            // dangling separator.
            var notes = string.Join(" · ",
                noteParts.Where(t => !DartText.IsBlank(t)));
            cheque = new ChequeToFile(
                c.Number, c.Bank, c.ChequeDate, ready.ChequeAmount,
                customer, till.CustomerName, sale.Id, notes, user.Id);
        }

        // What is still owed today, with the day it is promised. A till
        // without a customer on its bill has nobody to promise to.
        PromiseRequest? promise = null;
        // Balances of 0.009 or less count as settled, so a rounding remainder such as 0.004 never
        // produces a promise.
        if (till.DueDate is { } due && sale.Balance > 0.009m
            && sale.CustomerId is { } promiseCustomer)
            promise = new PromiseRequest(
                promiseCustomer, due, sale.Balance,
                QuavaRix.Domain.Recovery.RecoveryPromiseRepository.CounterPromiseNote(sale.InvoiceNumber),
                user.Id);

        // Runs only after a successful post, after the cart is already cleared.
        till.AfterSale();
        return new CheckoutResult(ready, sale, promise, cheque);
    }

    // ----- the warehouse ------------------------------------------------

    /// <summary>A stock receipt: the tray of lines on the screen, posted.</summary>
    public Sale PostDraft(UserAccount user, Permissions permissions, SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        Require(user, permissions, AppAction.Sell);
        // Reaches Post only after Require has rejected a null user.
        return Post(user, draft);
    }

    // ----- deleting -----------------------------------------------------

    /// <summary>
    /// Whether the Delete control is offered for this sale. Both gates:
    /// the Settings switch and the action
    /// (<see cref="AppAction.DeleteSale"/>). A sale already deleted has
    /// no Delete.
    /// </summary>
    public static bool ShowsDelete(bool deleteSaleEnabled, UserAccount? user,
        Permissions permissions, Sale sale)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(sale);
        // Status is compared to the exact text "Deleted", so a sale already deleted never offers
        // Delete again.
        return deleteSaleEnabled && permissions.Can(user, AppAction.DeleteSale)
               && sale.Status != "Deleted";
    }

    /// <summary>
    /// Reversal, posted as an event. Returns <c>false</c> when there was
    /// nothing to reverse.
    /// </summary>
    /// <remarks>
    /// The Settings switch is read first; the reversal and its event are
    /// then written in one transaction.
    /// </remarks>
    /// <exception cref="DomainException">deleting is off in Settings.</exception>
    public bool Delete(UserAccount? user, Permissions permissions, long saleId)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Only the exact stored text "true" enables deleting; a missing key or "True" counts as
        // off. This is checked before permission, so the Settings message wins when both gates
        // fail.
        if (_database.Read(s => SettingsRepository.Get(s, "delete_sale_enabled"))
            != "true")
            throw new DomainException("delete_sale_disabled",
                DeleteDisabledMessage);
        Require(user, permissions, AppAction.DeleteSale);
        return _database.Write(s =>
        {
            // The null-forgiving user is sound because Require above throws for a null user. A
            // null result means nothing was reversed, and no event is written.
            var deleted = SaleRepository.DeleteWithin(s, saleId, user!.Id);
            if (deleted is null) return false;
            Outbox.Append(s, "sale.deleted", "sale",
                RowIdentity.For(s, "sales", saleId), SaleEvents.DeletedPayload(s, deleted));
            return true;
        });
    }

    /// <summary>
    /// Callers must run Require first; the user! below depends on it.
    /// </summary>
    private Sale Post(UserAccount? user, SaleDraft draft)
        => _database.Write(s =>
        {
            var posted = SaleRepository.InsertWithin(s, draft, user!.Id);
            // Same connection, same write lock, inside the write above.
            Outbox.Append(s, "sale.posted", "sale", posted.SaleUuid,
                SaleEvents.PostedPayload(s, posted));
            // Re-reads the row inside the same transaction, so the caller gets the committed sale
            // with its invoice number and balance.
            return SaleRepository.GetById(s, posted.SaleId);
        });

    private static void Require(UserAccount? user, Permissions permissions, AppAction action)
    {
        // A null user is denied for every action, even one the permissions would otherwise allow.
        if (user is null || !permissions.Can(user, action))
            throw new DomainException("permission_denied",
                Permissions.DenialReason(action)!);
    }
}
