using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Settings;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// The one entry point for buying goods from a supplier: record a purchase, confirm its
/// delivery, delete a mistaken one. Each change is one write together with its journal event.
/// </summary>
public sealed class PurchaseService
{
    private readonly AgroDatabase _database;
    private readonly PurchaseNumberGenerator _numbers;

    public PurchaseService(AgroDatabase database,
        PurchaseNumberGenerator? numbers = null)
    {
        _database = database;
        // Without an injected generator, numbers come from one built on the database clock, so
        // every instance on this till draws from the same time source.
        _numbers = numbers ?? new PurchaseNumberGenerator(_database.Clock);
    }

    /// <summary>
    /// A purchase invoice number in this till's series, or the generator's default number when
    /// this till has no series. Generate one per attempt: Record reports a clash
    /// (DomainException invoice_number_taken) instead of silently choosing another number.
    /// </summary>
    public string NewInvoiceNumber()
    {
        WriterSeries? series = _database.Read(WriterSeries.Of);
        string? code = series?.Qualifier;
        // A till with no series, or a series with no qualifier, falls back to the generator's
        // unqualified number.
        return code is null ? _numbers.Next() : _numbers.Next(code);
    }

    public PurchaseRecorded Record(PartyActor actor, PurchaseForm form)
    {
        ArgumentNullException.ThrowIfNull(actor);
        Require(actor, AppAction.ManagePurchases);
        // The number comes from this till's series through NewInvoiceNumber.
        NewPurchase purchase = PurchaseFormRules.Build(form, NewInvoiceNumber);
        // The account the form posts to, or else the payment mode's default account.
        long? accountId =
            PurchaseFormRules.AccountToPost(form)
            ?? _database.Read(s => AccountPosting.DefaultAccountFor(s, purchase.PaymentMode));
        // A null account reaches the insert unchanged when neither the form nor the payment mode
        // names one.
        return Record(actor, purchase, accountId);
    }

    /// <summary>
    /// Record an already-built purchase, posted to <paramref name="accountId"/>.
    /// Record(actor, form) is this with the account taken from the form, or the payment
    /// mode's default account.
    /// </summary>
    public PurchaseRecorded Record(PartyActor actor, NewPurchase purchase, long? accountId)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(purchase);
        Require(actor, AppAction.ManagePurchases);

        try
        {
            // The insert and its recorded event share one write, so a failure in either leaves
            // neither behind.
            PurchaseRecorded recorded = _database.Write(session =>
            {
                PurchaseWrite write = PurchaseRepository.Insert(
                    session, purchase, actor.UserId, accountId);
                PurchaseEvents.AppendPurchaseRecorded(session, write);
                return new PurchaseRecorded(
                    write.PurchaseId, purchase.InvoiceNumber, purchase.Status);
            });

            return recorded;
        }
        catch (SqliteException e) when (e.Message.Contains(
            "UNIQUE constraint failed: purchases.invoice_number", StringComparison.Ordinal))
        {
            // Another till (or a resent form) took this number between NewInvoiceNumber and
            // here. The transaction has rolled back — say so.
            throw new DomainException("invoice_number_taken",
                "That purchase number was already used. The form has a new number now: press Save again.",
                "invoice_number");
        }
    }

    /// <summary>
    /// Confirm that a supplier delivered a purchase: one write together with its journal
    /// event. Returns false when there was nothing to confirm.
    /// </summary>
    public bool ConfirmDelivery(PartyActor actor, long purchaseId)
    {
        ArgumentNullException.ThrowIfNull(actor);
        Require(actor, AppAction.ManagePurchases);

        // Both the confirmation and its delivered event commit in one write; a missing or
        // already-handled purchase writes no event.
        bool confirmed = _database.Write(session =>
        {
            PurchaseChange? change = PurchaseRepository.ConfirmDelivery(session, purchaseId, actor.UserId);
            if (change is null)
                return false;
            PurchaseEvents.AppendDelivered(session, change);
            return true;
        });

        return confirmed;
    }

    /// <summary>
    /// Remove a mistaken purchase in one write, together with its journal event. Reports
    /// whether anything was deleted — the id may already be gone.
    /// </summary>
    public bool Delete(PartyActor actor, long purchaseId)
    {
        ArgumentNullException.ThrowIfNull(actor);
        Require(actor, AppAction.ManagePurchases);
        // Deleting needs both permissions: ManagePurchases alone is not enough.
        Require(actor, AppAction.DeletePurchase);

        bool deleted = _database.Write(session =>
        {
            PurchaseChange? change = PurchaseRepository.Delete(session, purchaseId, actor.UserId);
            if (change is null)
                return false;
            PurchaseEvents.AppendDeleted(session, change);
            return true;
        });

        return deleted;
    }

    /// <summary>
    /// Whether this shop sells goods wholesale to other branches as a supplier — the "Buy From
    /// Shop" toggle on the purchase page only shows when it does.
    /// </summary>
    public bool OffersBuyingFromShop() =>
        _database.Read(s => SettingsRepository.Get(s, "wholesale_enabled")) == "true";

    /// <summary>
    /// The supplier record tracking purchases from <paramref name="shopId"/>: the link is
    /// resolved through PartyLinkService, then the Suppliers row that link owns is read.
    /// </summary>
    public Supplier? SupplierForShop(PartyActor actor, long shopId)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The link lookup runs first, so any permission or missing-link outcome there comes before
        // the supplier read.
        long supplierId = new PartyLinkService(_database).SupplierRowForShop(actor, shopId);
        Supplier? supplier = new SupplierRepository(_database).GetById(supplierId);
        return supplier;
    }

    internal static void Require(PartyActor actor, AppAction action)
    {
        // Every action is checked separately, so a caller needing two actions must call this
        // twice.
        if (!actor.Permissions.Can(actor.User, action))
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
    }
}
