using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Returns;

/// <summary>
/// The Returns module's orchestration, on its two entry points: invoices (retail
/// sale history) and bills (wholesale). Every write runs inside one transaction.
/// The return lines, their stock restore, and the refund/credit entries either
/// all land or none do.
/// </summary>
public sealed class ReturnService
{
    private AgroDatabase _database;

    /// <summary>Shown on a Return invoice with no items.</summary>
    public const string NoItemsSaleHistory = "This invoice has no items";

    /// <summary>Shown on a Return bill with no items — there is nothing on it to return.</summary>
    public const string NoItemsWholesaleBills = "This bill has no items to return.";

    /// <summary>The Returns list's empty state, per parent.</summary>
    public const string NoReturnsText = "No returns recorded against this record";

    /// <summary>The cancel confirmation dialog's title.</summary>
    public const string CancelConfirmTitle = "Cancel this return?";
    /// <summary>The cancel confirmation note.</summary>
    public const string CancelConfirmNote = "The stock comes back out, and the refund or credit to the customer is reversed.";
    /// <summary>The cancel dialog's keep button.</summary>
    public const string CancelConfirmKeep = "Keep";
    /// <summary>The cancel dialog's accept button.</summary>
    public const string CancelConfirmAccept = "Cancel Return";

    /// <summary>
    /// The confirmation dialog's identifying and value lines: the return number
    /// and its value.
    /// </summary>
    public static (string Line1, string Line2) CancelConfirmLines(ReturnsListRow row)
    {
        System.ArgumentNullException.ThrowIfNull(row);
        // Formats the total as currency with the "Rs." symbol.
        return ("Return: " + row.Number, "Value: " + LegacyFormatters.Currency(row.Total, "Rs."));
    }

    public ReturnService(AgroDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Which AppAction opens the Return dialog for this entry point. Returns
    /// follows the parent surface it lives on: Sale History or Sell Wholesale.
    /// </summary>
    public static AppAction RouteFor(ReturnEntryPoint entry) => entry switch
    {
        ReturnEntryPoint.SaleHistory => AppAction.ViewSaleHistory,
        ReturnEntryPoint.WholesaleBills => AppAction.SellWholesale,
        _ => throw new System.ArgumentOutOfRangeException(nameof(entry), entry, null),
    };

    /// <summary>
    /// The Return button's display gate alone, exposed so the display rule is
    /// defined in one place and testable exactly as the UI sees it.
    /// </summary>
    public static bool ShowsReturn(UserAccount user, Permissions permissions)
    {
        System.ArgumentNullException.ThrowIfNull(permissions);
        return permissions.Can(user, AppAction.CreateSaleReturn);
    }

    /// <summary>
    /// The per-row "Returns" action's display gate alone: whether the user may
    /// cancel returns.
    /// </summary>
    public static bool ShowsReturnsList(UserAccount user, Permissions permissions)
    {
        System.ArgumentNullException.ThrowIfNull(permissions);
        return permissions.CanCancelReturn(user);
    }

    /// <summary>Opens the Return dialog for one sale - its invoice's items, in the chosen book's vocabulary, plus the quantities already returned against it.</summary>
    public ReturnDialog? OpenDialog(UserAccount? user, Permissions permissions, ReturnEntryPoint entry, ReturnBook book, long billId)
    {
        System.ArgumentNullException.ThrowIfNull(book);
        // Both the surface route and the create-return action must be allowed; either missing
        // throws permission_denied.
        Require(user, permissions, RouteFor(entry));
        Require(user, permissions, AppAction.CreateSaleReturn);

        return _database.Read(s =>
        {
            var sale = book.IsWholesale
                ? SaleRepository.GetWholesaleById(s, billId)
                : SaleRepository.GetById(s, billId);
            if (sale is null)
            {
                // An unknown bill id yields null rather than an error; a bill with no items throws
                // instead.
                return null;
            }

            return sale.Items.Count == 0
                ? throw new DomainException(
                    "return_bill_has_no_items",
                    entry == ReturnEntryPoint.WholesaleBills ? NoItemsWholesaleBills : NoItemsSaleHistory)
                : new ReturnDialog(sale, SaleReturnRepository.GetReturnedQtyBySaleItem(s, book, billId));
        });
    }

    /// <summary>
    /// Posts a Return in one write: numbers it unless <paramref name="returnNumber"/>
    /// is given, inserts it with its stock and refund effects, and journals it.
    /// </summary>
    public SaleReturn Record(UserAccount? user, Permissions permissions, ReturnEntryPoint entry, ReturnDialog dialog, string? returnNumber = null, bool dialogChecks = true)
    {
        System.ArgumentNullException.ThrowIfNull(dialog);
        Require(user, permissions, RouteFor(entry));
        // The permission checks run before the write opens, so a denied user never takes a number.
        Require(user, permissions, AppAction.CreateSaleReturn);

        // Captured before the write; the return's date comes from this clock's local time.
        var now = _database.Clock;
        return _database.Write(s =>
        {
            // A caller-supplied number wins; otherwise the till takes its next
            // short number on its writer series inside this write.
            var identity = returnNumber is null
                ? ReturnNumbers.Short(s, dialog.Book.ReturnsTable, dialog.Book.NumberPrefix,
                    WriterSeries.Of(s)?.Qualifier)
                : returnNumber;
            // Dated with the till's local time.
            var input = dialog.Submit(identity, LegacyDates.ToIso(now.LocalNow), dialogChecks);
            // The user was already checked as non-null by Require, which the null-forgiving
            // operator relies on.
            var posted = SaleReturnRepository.InsertWithin(s, dialog.Book, input, user!.Id);

            // One event carries the whole return, its lines and restock movements
            // included.
            Outbox.Append(
                s,
                ReturnEvents.PostedType(dialog.Book),
                ReturnEvents.Aggregate(dialog.Book),
                posted.ReturnUuid,
                ReturnEvents.PostedPayload(s, posted));

            // The return is read back inside the same write, so the caller sees the committed
            // shape.
            return SaleReturnRepository.GetById(s, dialog.Book, posted.ReturnId)!;
        });
    }

    /// <summary>A parent's recorded returns, for the Returns list's rows.</summary>
    public IReadOnlyList<ReturnsListRow> ListReturns(
        UserAccount? user, Permissions permissions, ReturnEntryPoint entry, ReturnBook book, long billId)
    {
        // Listing returns needs the cancel permission, matching the per-row Returns action gate.
        RequireCancel(user, permissions, entry);
        return new SaleReturnRepository(_database).GetAll(book, billId, null).Select(ToRow).ToList();
    }

    /// <summary>The Returns list's parent line - the invoice number whose returns these rows are.</summary>
    public static string ParentLabel(string invoiceNumber) => "Invoice " + invoiceNumber;

    /// <summary>A recorded return as a Returns-list row: its number, date, value, and the amount's disposition.</summary>
    public static ReturnsListRow ToRow(SaleReturn r)
    {
        System.ArgumentNullException.ThrowIfNull(r);
        // One line, three facts: the refund mode's label, whether the stock was
        // not restocked, and the operator's own Reason once they typed one.
        var subtitle = RefundModes.Label(r.RefundMode)
                       + (r.Restock ? string.Empty : " · damaged (not restocked)")
                       + (string.IsNullOrEmpty(r.Reason) ? string.Empty : " · " + r.Reason);
        // The subtitle joins its parts with " · "; for example, a cash refund that was not
        // restocked reads "Cash Refund · damaged (not restocked)".
        return new ReturnsListRow(r.Id, r.ReturnNumber, r.ReturnDateValue, r.Total, subtitle);
    }

    /// <summary>Cancels one recorded return in the chosen book and journals the reversal.</summary>
    public bool Cancel(UserAccount? user, Permissions permissions, ReturnEntryPoint entry, ReturnBook book, long returnId)
    {
        System.ArgumentNullException.ThrowIfNull(book);
        RequireCancel(user, permissions, entry);
        return _database.Write(s =>
        {
            // The whole reversal rides the cancel event.
            var cancelled = SaleReturnRepository.CancelWithin(s, book, returnId, user!.Id);
            // A return the repository cannot cancel yields false, and no event is journalled.
            if (cancelled is null)
            {
                return false;
            }

            Outbox.Append(
                s,
                ReturnEvents.CancelledType(book),
                ReturnEvents.Aggregate(book),
                cancelled.ReturnUuid,
                ReturnEvents.CancelledPayload(s, cancelled));
            return true;
        });
    }

    // Cancelling a return needs the surface route and the delete-sale permission.
    private static void RequireCancel(UserAccount? user, Permissions permissions, ReturnEntryPoint entry)
    {
        Require(user, permissions, RouteFor(entry));
        // Cancelling checks the delete-sale action, not a separate cancel action.
        Require(user, permissions, AppAction.DeleteSale);
    }

    private static void Require(UserAccount? user, Permissions permissions, AppAction action)
    {
        System.ArgumentNullException.ThrowIfNull(permissions);
        // A null user is always denied, whatever the permissions say.
        if (user is null || !permissions.Can(user, action))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
        }
    }
}

/// <summary>One row of the Returns list: a recorded return, whose subtitle states the refund mode and the restock flag.</summary>
public sealed record ReturnsListRow(long Id, string Number, System.DateTime? Date, decimal Total, string Subtitle);

/// <summary>The Return dialog's two-way refund selector. Every value this can
/// hold besides the two names is routed to Balance by FromDb.</summary>
public static class RefundModes
{
    /// <summary>The cash refund mode's stored name.</summary>
    public const string Cash = "Cash";
    /// <summary>The balance adjustment mode's stored name.</summary>
    public const string Balance = "Balance";
    /// <summary>How a balance refund settled when it left the party in credit.</summary>
    public const string Advance = "Advance";
    /// <summary>How a balance refund settled when it came off what the party owed.</summary>
    public const string Khata = "Khata";

    /// <summary>A stored refund mode's canonical name. Only "Cash" is Cash; every other value, null included, lands on Balance.</summary>
    public static string FromDb(string? value)
        => value == Cash ? Cash : Balance;

    /// <summary>The display label: "Cash Refund" for a cash refund, otherwise
    /// "Adjust in Balance".</summary>
    public static string Label(string? mode) => FromDb(mode) == Cash ? "Cash Refund" : "Adjust in Balance";
}
