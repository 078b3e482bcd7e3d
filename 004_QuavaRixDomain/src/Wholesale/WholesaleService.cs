using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// Wholesale billing: post a bill to a <b>shop</b>, cancel one, and whether the cancel button shows.
///
/// Posting writes the bill, its outbox event and any cheque that came with it inside one
/// transaction. Cancelling writes the cancellation and its outbox event the same way.
/// </summary>
public sealed class WholesaleService
{
    private readonly AgroDatabase _database;

    public WholesaleService(AgroDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// The checkout: a Bill / Split / Cheque decision waiting to happen.
    /// Posts the bill when one is decided.
    /// </summary>
    /// <remarks>
    /// Gated on <see cref="AppAction.SellWholesale"/>, exactly like <see cref="PostDraft"/>.
    /// </remarks>
    public WholesaleCheckoutResult Complete(
        UserAccount? user,
        Permissions permissions,
        WholesaleTill till,
        CheckoutAnswers? answers = null)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(till);
        Require(user, permissions, AppAction.SellWholesale);

        ShopSettings settings = new SettingsRepository(_database).Load();
        WholesaleDecision decision = WholesaleCheckoutGate.Evaluate(
            till,
            permissions.Can(user, AppAction.GiveDiscount),
            answers ?? CheckoutAnswers.None,
            id => _database.Read(s => ShopRepository.GetById(s, id)),
            settings.CurrencySymbol,
            settings.ChequeEnabled);

        // Anything but Ready (a question for the cashier, or a refusal) returns before any write,
        // so nothing is posted and the till keeps its basket.
        if (decision is not WholesaleDecision.Ready ready)
        {
            return new WholesaleCheckoutResult(decision, null, null, null);
        }

        (Sale sale, ChequeFiled? cheque) = Post(user, ready.Bill, ready.Cheque, ready.ChequeAmount);
        // The till is reset only after Post returns, so a failed write leaves the basket on screen
        // to retry; the tax switch is re-read so the fresh screen follows Settings.
        till.Reset(_database.Read(s => SettingsRepository.Get(s, "tax_percent")));
        // Balances are read after the transaction has committed, so they already include this
        // bill.
        ReceiptBalances balances = new WholesaleSaleRepository(_database).ReceiptBalancesFor(sale);
        return new WholesaleCheckoutResult(ready, sale, balances, cheque);
    }

    /// <summary>
    /// Post a bill to a <b>shop</b> inside one transaction.
    ///
    /// <paramref name="user"/> is recorded as the cashier and must hold
    /// <see cref="AppAction.SellWholesale"/>.
    /// </summary>
    public Sale PostDraft(UserAccount? user, Permissions permissions, WholesaleBillDraft bill)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        Require(user, permissions, AppAction.SellWholesale);

        return Post(user, bill).Sale;
    }

    /// <summary>
    /// Whether the cancel button on the bills screen shows for this user.
    /// </summary>
    /// <remarks>Just <see cref="AppAction.DeleteSale"/> — say so rather than make a caller recompute it.</remarks>
    public static bool ShowsCancel(UserAccount? user, Permissions permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        return permissions.Can(user, AppAction.DeleteSale);
    }

    /// <summary>
    /// Whether <b>Cancel Bill</b> shows on the Bills screen at all: the permission above, and
    /// the <c>delete_sale_enabled</c> switch in Settings.
    /// </summary>
    public static bool ShowsCancelBill(bool deleteSaleEnabled, UserAccount? user, Permissions permissions)
    {
        return deleteSaleEnabled && ShowsCancel(user, permissions);
    }

    /// <summary>
    /// Cancel a wholesale bill — one <c>wholesale_sale.cancelled</c> event.
    ///
    /// <paramref name="via"/> says which screen asked: the Bills screen's own cancel, or Sale
    /// History's. <see cref="WholesaleCancelEntryPoint.WholesaleBills"/> is the one that also
    /// checks <see cref="AppAction.SellWholesale"/> up front; Sale History skips that check.
    /// </summary>
    /// <returns><c>false</c> when nothing was cancelled.</returns>
    public bool Cancel(
        UserAccount? user,
        Permissions permissions,
        long billId,
        WholesaleCancelEntryPoint via = WholesaleCancelEntryPoint.WholesaleBills)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Sale History reaches here without the SellWholesale check; DeleteSale and the Settings
        // switch are still enforced below for both screens.
        if (via == WholesaleCancelEntryPoint.WholesaleBills)
        {
            Require(user, permissions, AppAction.SellWholesale);
        }

        // Settings first, the permission second.
        string enabled = _database.Read(s => SettingsRepository.Get(s, "delete_sale_enabled"));
        // Only the exact text "true" enables cancelling; a missing setting, "True" or "1" counts
        // as switched off.
        if (enabled != "true")
        {
            throw new DomainException(
                "delete_sale_disabled",
                "Deleting a sale is switched off in Settings.");
        }
        // Checked after the switch, so when both fail the caller sees delete_sale_disabled rather
        // than permission_denied.
        Require(user, permissions, AppAction.DeleteSale);

        return _database.Write(s =>
        {
            CancelledWholesaleBill? cancelled = WholesaleSaleRepository.CancelWithin(s, billId, user?.Id);
            // A null result means no bill was cancelled, and no event is appended, so a repeated
            // or unknown id returns false instead of throwing.
            if (cancelled is null)
            {
                return false;
            }

            Outbox.Append(
                s,
                "wholesale_sale.cancelled",
                "wholesale_sale",
                RowIdentity.For(s, "wholesale_sales", billId),
                WholesaleEvents.CancelledPayload(s, cancelled));
            return true;
        });
    }

    /// <summary>
    /// Cancel a wholesale bill <b>from Sale History.</b>
    ///
    /// Delegates to <see cref="Cancel"/> with <see cref="WholesaleCancelEntryPoint.SaleHistory"/>.
    /// </summary>
    public bool CancelFromSaleHistory(UserAccount? user, Permissions permissions, long billId)
    {
        return Cancel(user, permissions, billId, WholesaleCancelEntryPoint.SaleHistory);
    }

    private (Sale Sale, ChequeFiled? Cheque) Post(
        UserAccount? user,
        WholesaleBillDraft bill,
        ChequeDetails? cheque = null,
        decimal chequeAmount = 0m)
    {
        return _database.Write(s =>
        {
            // user! relies on the caller having run Require first, which throws for a null user;
            // calling Post directly with null would throw here.
            PostedWholesaleBill posted = WholesaleSaleRepository.InsertWithin(s, bill, user!.Id);
            Outbox.Append(
                s,
                "wholesale_sale.posted",
                "wholesale_sale",
                posted.BillUuid,
                WholesaleEvents.PostedPayload(s, posted));
            Sale sale = WholesaleSaleRepository.GetById(s, posted.BillId);

            // A bill's cheque lands in the khata in the same breath that posts it.
            ChequeFiled? filed = null;
            // The cheque is written in the same transaction as the bill, so a failure in either
            // rolls back both, along with the outbox event.
            if (cheque is not null)
            {
                filed = ChequeRegister.Receive(
                    s,
                    new NewCheque(
                        ChequeNumber: cheque.Number,
                        BankName: DartText.IsBlank(cheque.Bank) ? null : DartText.Trim(cheque.Bank),
                        ChequeDate: cheque.ChequeDate == default
                            ? (DateTime?)null
                            : cheque.ChequeDate.ToDateTime(TimeOnly.MinValue),
                        Amount: chequeAmount,
                        PartyType: "shop",
                        PartyId: bill.PartyId!.Value,
                        PartyName: bill.PartyName,
                        SourceType: "wholesale_sale",
                        SourceId: posted.BillId,
                        ReceivedDate: s.Database.Clock.LocalNow,
                        Notes: ChequeService.JoinNotes("Invoice " + sale.InvoiceNumber, cheque.Notes)),
                    user!.Id);
                ChequeEvents.AppendRegistered(s, filed, "wholesale_sale");
            }

            return (sale, filed);
        });
    }

    /// <summary>
    /// A null user is always denied, whatever the permissions say.
    /// </summary>
    private static void Require(UserAccount? user, Permissions permissions, AppAction action)
    {
        if (user is null || !permissions.Can(user, action))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
        }
    }
}
