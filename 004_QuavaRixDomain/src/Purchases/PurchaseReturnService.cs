using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Returns;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// Records a partial purchase return and cancels one.
/// </summary>
/// <remarks>
/// Every mutation is gated on <see cref="AppAction.ManagePurchases"/>, checked by
/// <see cref="PurchaseService.Require"/>. Every operation is one <c>Write</c> transaction.
/// </remarks>
public sealed class PurchaseReturnService
{
    private readonly AgroDatabase database;

    /// <summary>
    /// The "nothing to return" message, raised when no line carries a return quantity.
    /// </summary>
    public const string NothingToReturn = "Enter a return quantity for at least one item";

    /// <summary>
    /// The note for a return credited at the landed cost.
    /// </summary>
    public const string CreditedAtLandedCost = "Credited at landed cost";

    public PurchaseReturnService(AgroDatabase database) => this.database = database;

    /// <summary>
    /// The dialog's selectable rows for a purchase — one per purchased line, whether or not
    /// anything of it has been returned before (a fully returned line simply shows a zero
    /// remaining). Null when no such purchase exists — the caller shows the purchase's own
    /// not-found error.
    /// </summary>
    public IReadOnlyList<ReturnableLine>? Returnable(long purchaseId)
        => database.Read(session =>
        {
            // A missing purchase yields null, not an empty list, so the caller can tell "no such
            // purchase" from "nothing on it".
            var detail = PurchaseRepository.GetById(session, purchaseId);
            if (detail is null) return null;
            var already = PurchaseReturnRepository.GetReturnedQtyByPurchaseItem(session, purchaseId);
            return detail.Items.Select(item =>
                {
                    var done = already.GetValueOrDefault(item.Id);
                    // Remaining is floored at zero, so an over-returned line shows 0, not a
                    // negative amount.
                    return new ReturnableLine(item, done, Math.Max(0m, item.Quantity - done),
                        item.EffectivePricePerUnit, item.Cost.LandedDiffersFromRate);
                })
                .ToList();
        });

    /// <summary>
    /// The value entered against each row. The value is the line's
    /// <see cref="PurchaseItem.EffectivePricePerUnit"/> times the entered quantity.
    /// </summary>
    public static decimal ReturnValue(Purchase purchase, IReadOnlyDictionary<long, decimal> quantities)
    {
        ArgumentNullException.ThrowIfNull(purchase);
        ArgumentNullException.ThrowIfNull(quantities);
        // Ids missing from quantities count as zero. Quantities are not checked here, so negative
        // entries lower the value.
        return purchase.Items.Sum(x => quantities.GetValueOrDefault(x.Id) * x.EffectivePricePerUnit);
    }

    /// <summary>
    /// Builds the return's line values from the entered quantities. With
    /// <paramref name="dialogChecks"/> each quantity is checked against what is still returnable
    /// and an empty return is rejected.
    /// </summary>
    public static IReadOnlyList<NewPurchaseReturnItem> BuildLines(Purchase purchase,
        IReadOnlyDictionary<long, decimal> alreadyReturned, IReadOnlyDictionary<long, decimal> quantities,
        bool dialogChecks = true)
    {
        ArgumentNullException.ThrowIfNull(purchase);
        ArgumentNullException.ThrowIfNull(alreadyReturned);
        ArgumentNullException.ThrowIfNull(quantities);

        var lines = new List<NewPurchaseReturnItem>();
        foreach (var item in purchase.Items)
        {
            var quantity = quantities.GetValueOrDefault(item.Id);
            // Absent, zero or negative quantities drop the line. It never reaches the repository.
            if (quantity <= 0m) continue;

            var done = alreadyReturned.GetValueOrDefault(item.Id);
            var remaining = Math.Max(0m, item.Quantity - done);
            // The 0.001 tolerance matches the repository's own over-return check, so a quantity
            // accepted here is not refused there only by rounding.
            if (dialogChecks && quantity > remaining + 0.001m)
            {
                throw new DomainException("return_over_remaining",
                    $"{item.ProductName ?? "Item"}: max returnable is {LegacyFormatters.Qty(remaining)}",
                    "quantity");
            }

            // Credited at the line's effective rate.
            var price = item.EffectivePricePerUnit;
            // The line total is quantity × effective unit price. For example, 2.5 at 40 gives 100.
            // The repository sums these into the return total.
            lines.Add(new NewPurchaseReturnItem(item.Id, item.ProductId, item.ProductName, item.BatchId,
                item.BatchNumber, quantity, item.UnitType, price, quantity * price));
        }
        // The "nothing to return" check applies only on the dialog path.
        if (dialogChecks && lines.Count == 0)
        {
            throw new DomainException("nothing_to_return", NothingToReturn, "quantity");
        }
        return lines;
    }

    /// <summary>
    /// <c>PR-</c> followed by the clock's Unix time in milliseconds, in unpadded decimal.
    /// </summary>
    public static string NewReturnNumber(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // The number is unique only to the millisecond. Two returns made in the same millisecond
        // get the same number.
        return "PR-" + clock.Now.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A fresh local-database number for a new purchase return, series-qualified on an
    /// identified node (see <see cref="ReturnNumbers.Short"/>).
    /// </summary>
    public static string NewReturnNumber(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The qualifier is null when the node has no writer series; ReturnNumbers.Short then gives
        // the unqualified number.
        return ReturnNumbers.Short(session, "purchase_returns", "PR", WriterSeries.Of(session)?.Qualifier);
    }

    /// <summary>
    /// Records a return against a purchase: takes each returned line out of its batch, lowers
    /// the supplier's balance and the purchase's own balance. Returns the new return's id.
    /// </summary>
    /// <param name="quantities">Quantity per purchase-item id; rows absent or with zero quantity are skipped.</param>
    /// <param name="returnNumber">
    /// Defaults to <see cref="NewReturnNumber(DbSession)"/>'s local number.
    /// </param>
    /// <param name="dialogChecks">
    /// False bypasses the per-line over-remaining and nothing-to-return validation. Every other
    /// caller keeps the default.
    /// </param>
    public long Record(PartyActor actor, long purchaseId, IReadOnlyDictionary<long, decimal> quantities,
        string? reason, string? returnNumber = null, bool dialogChecks = true)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The permission is checked before the transaction opens, so a refused actor never opens a
        // write.
        PurchaseService.Require(actor, AppAction.ManagePurchases);

        return database.Write(session =>
        {
            var purchase = PurchaseRepository.GetById(session, purchaseId)
                ?? throw new DomainException("purchase_missing", "Purchase not found");

            // Build the line values from the entered quantities against what's already been
            // returned per line (the repository re-checks each line, then does the rest).
            var lines = BuildLines(purchase, PurchaseReturnRepository.GetReturnedQtyByPurchaseItem(session, purchaseId), quantities, dialogChecks);

            var noteText = DartText.Trim(reason);
            // The head total is passed as zero. The repository replaces it with the sum of the
            // lines it writes.
            var submitted = PurchaseReturnRepository.Insert(session, new NewPurchaseReturn(
                returnNumber ?? NewReturnNumber(session), purchaseId, purchase.SupplierId,
                session.Database.Clock.LocalNow,
                noteText.Length == 0 ? null : noteText, lines, decimal.Zero), actor.UserId);
            PurchaseEvents.AppendReturnPosted(session, submitted);
            return submitted.ReturnId;
        });
    }

    /// <summary>
    /// Deletes a purchase return: returns the goods to their batches, restores the supplier's
    /// balance and the purchase's reduced balance, and removes the return. False when no such
    /// return exists.
    /// </summary>
    public bool Cancel(PartyActor actor, long returnId)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Cancelling needs the same permission as recording.
        PurchaseService.Require(actor, AppAction.ManagePurchases);

        return database.Write(session =>
        {
            // Delete and the event append share one transaction, so a failed append also rolls
            // back the stock, balance and ledger changes.
            var submitted = PurchaseReturnRepository.Delete(session, returnId, actor.UserId);
            if (submitted is null) return false;
            PurchaseEvents.AppendReturnCancelled(session, submitted);
            return true;
        });
    }
}
