using System.Globalization;
using System.Text;
using QuavaRix.Core;

namespace QuavaRix.Domain.Ledger;

/// <summary>One line for the khata's sale note.</summary>
/// <param name="ProductName">Nullable so a blank is distinguishable.</param>
/// <param name="DisplayQuantity">Already converted to display units by the caller.</param>
/// <param name="UnitType">Nullable; omitted from the note when blank.</param>
public sealed record SaleNoteItem(string? ProductName, decimal DisplayQuantity, string? UnitType);

/// <summary>
/// The khata note's text builders. A note is stored and read back as text, so these strings
/// must stay byte-for-byte stable. Every number is formatted culture-independently.
/// </summary>
public static class LedgerDescriptions
{
    public const string OpeningBalance = "Opening balance";
    public const string OpeningBalanceAdjusted = "Opening balance adjusted";
    public const string PaymentReceivedAgainstSale = "Payment received against sale";

    /// <summary>The shop-side default payment and recovery texts.</summary>
    public const string ShopPaymentDefault = "Payment made";
    public const string ShopRecoveryDefault = "Recovery received";

    public static string BuyingFromShop(string shopName)
        => "Buying from " + shopName + " — purchases from here join this khata";

    public static string ConvertedFromCustomer(long customerId)
        => $"Converted from customer #{customerId} — earlier bills are under the customer record; this khata continues from here";

    /// <summary>
    /// The sale note. <paramref name="notes"/> is trimmed. An <paramref name="overpaid"/> above
    /// 0.009 adds the overpaid tail; otherwise a <paramref name="saleBalance"/> of <c>&lt;= 0</c>
    /// means paid in full.
    /// </summary>
    public static string SaleInvoice(string invoiceNumber, IEnumerable<SaleNoteItem> items,
                                     decimal saleBalance, string notes, decimal overpaid = 0m)
    {
        // Blank product names are filtered out BEFORE the "+M more" count.
        List<string> parts = items
            .Where(i => !DartText.IsBlank(i.ProductName))
            .Select(i =>
            {
                string? unit = DartText.Trim(i.UnitType);
                // The Where above has already dropped blank names, so the trimmed name is non-null
                // and non-empty here.
                return DartText.Trim(i.ProductName)!
                       + " " + LegacyFormatters.Qty(i.DisplayQuantity)
                       + (string.IsNullOrEmpty(unit) ? string.Empty : " " + unit);
            })
            .ToList();

        StringBuilder description = new StringBuilder("Sale Invoice: ").Append(invoiceNumber);
        if (parts.Count > 0)
        {
            // Only the first two items are named. With five items the note reads "A 1, B 2 +3
            // more".
            description.Append(" — ").Append(string.Join(", ", parts.Take(2)));
            if (parts.Count > 2) { description.Append(" +").Append(parts.Count - 2).Append(" more"); }
        }
        // The overpaid tail replaces "(paid in full)" — prepaid is not settled.
        if (overpaid > 0.009m)
        {
            // The 0.009 threshold keeps leftover amounts below one paisa from adding an overpaid
            // tail. For example, 0.005 falls through to the balance check and 0.01 adds the tail.
            description.Append(OverpaidTail(overpaid));
        }
        else if (saleBalance <= 0)
        {
            description.Append(" (paid in full)");
        }
        // Notes are trimmed, so a note of only whitespace adds no " · " tail.
        string? noteTail = DartText.Trim(notes);
        if (!string.IsNullOrEmpty(noteTail)) { description.Append(" · ").Append(noteTail); }
        return description.ToString();
    }

    /// <summary>The booking settlement note.</summary>
    public static string PaidWithBill(string invoiceNumber, string paymentMode)
        => "Paid with bill " + invoiceNumber + (string.IsNullOrEmpty(paymentMode) ? string.Empty : " (" + paymentMode + ")");

    public static string SaleDeleted(string invoiceNumber)
        => "Reversal: Sale Invoice " + invoiceNumber + " deleted";

    public static string Purchase(string invoiceNumber, string? supplierInvoiceNo)
    {
        string? supplierRef = DartText.Trim(supplierInvoiceNo);
        // This relies on DartText.Trim giving an empty string, not null, for a null supplier
        // reference. Otherwise the dereference would throw.
        return "Purchase: " + invoiceNumber + (supplierRef!.Length > 0 ? " (Supp. Bill: " + supplierRef + ")" : string.Empty);
    }

    public static string PaidOnPurchase(string invoiceNumber, string paymentMode, decimal purchaseBalance, decimal overpaid = 0m)
        => "Paid on " + invoiceNumber
            + (string.IsNullOrEmpty(paymentMode) ? string.Empty : " — " + paymentMode)
            + PaidTail(purchaseBalance, overpaid);

    public static string PurchaseDeleted(string invoiceNumber)
        => "Reversal: Purchase " + invoiceNumber + " deleted";

    /// <summary>The supplier-side return note. The reason renders as given, without trimming.</summary>
    /// <param name="reason">Optional reason; omitted when null or empty.</param>
    public static string PurchaseReturn(string returnNumber, long purchaseId, string? reason)
        => "Return: " + returnNumber + " against purchase " + purchaseId + ReasonTail(reason);

    public static string ReturnCancelled(string returnNumber)
        => "Reversal: return " + returnNumber + " cancelled";

    public static string SaleReturn(string returnNumber, string invoiceNumber, string? reason)
        => "Return " + returnNumber + " against invoice " + invoiceNumber + ReasonTail(reason);

    public static string SaleReturnCashRefund(string returnNumber, string invoiceNumber, decimal totalValue, string? reason)
        => "Return " + returnNumber + " against invoice " + invoiceNumber
            + " (cash refund Rs. " + DartText.ToStringAsFixed(totalValue, 0) + ")" + ReasonTail(reason);

    public static string SaleReturnCashRefundCancelled(string returnNumber)
        => "Reversal: return " + returnNumber + " (cash refund) cancelled";

    public static string WholesaleBill(string invoiceNumber, decimal total, decimal billBalance, decimal overpaid = 0m)
        => "Bill " + invoiceNumber + " — total " + DartText.ToStringAsFixed(total, 0) + PaidTail(billBalance, overpaid);

    /// <summary>The khata note's overpaid tail: the amount with up to two decimals, invariant grouping.</summary>
    public static string OverpaidTail(decimal overpaid)
        => " · Overpaid Rs " + overpaid.ToString("#,0.##", CultureInfo.InvariantCulture) + " (advance in khata)";

    public static string WholesalePaymentAgainst(string invoiceNumber)
        => "Payment against " + invoiceNumber;

    public static string WholesaleCancelled(string invoiceNumber)
        => "Reversal: bill " + invoiceNumber + " cancelled";

    /// <summary>
    /// One supplier credit or debit note, worded from the shop's seat: raised by the shop or
    /// sent by the company.
    /// </summary>
    /// <param name="issuedBy">The raiser; <c>"shop"</c> means the shop raised it.</param>
    public static string SupplierNote(bool isCredit, string issuedBy, string? noteNumber, string? reason)
    {
        // Any issuer value other than exactly "shop", including a different case or null, is
        // worded as sent by the company.
        string raiser = issuedBy == "shop"
            ? "We raised"
            : "Company sent";
        string kind = isCredit ? "credit note" : "debit note";
        string effect = isCredit ? "we owe less" : "we owe more";
        string? number = DartText.Trim(noteNumber);
        string? reasonText = DartText.Trim(reason);
        // An empty note number or reason drops its segment. The reason comes after a colon and the
        // effect after a dash, for example "We raised credit note CN1 — we owe less: damaged".
        return raiser + " " + kind
            + (number!.Length == 0 ? string.Empty : " " + number)
            + " — " + effect
            + (reasonText!.Length == 0 ? string.Empty : ": " + reasonText);
    }

    /// <summary>The reversal row for a cancelled supplier note.</summary>
    public static string SupplierNoteCancelled(bool isCredit, string? noteNumber)
        => "Cancelled " + (isCredit ? "credit" : "debit") + " note" + (DartText.IsBlank(noteNumber) ? string.Empty : " " + noteNumber);

    /// <summary>The settlement's own trimmed reason when one was typed, else the standard text.</summary>
    public static string WriteOff(string? reason)
        => DartText.IsBlank(reason) ? "Balance written off to settle the account" : DartText.Trim(reason)!;

    /// <summary>The booking number is used as given, without trimming.</summary>
    public static string BookingCancelled(string bookingNumber)
        => "Booking " + bookingNumber + " cancelled — advance returned";

    /// <summary>The bill leg of convert-to-bill.</summary>
    public static string BookingAdvanceUsed(string bookingNumber, string invoiceNumber)
        => "Booking " + bookingNumber + ": advance used for " + invoiceNumber;

    public static string BookingAdvanceGivenBack(string bookingNumber, string invoiceNumber)
        => "Booking " + bookingNumber + ": advance given back, " + invoiceNumber + " cancelled";

    /// <summary>Cash a customer paid a supplier directly; <paramref name="reversal"/> marks it reversed.
    /// The reference is trimmed and omitted when blank.</summary>
    public static string SettlementOnCustomer(string supplierName, string? settlementNumber, string? transactionRef, bool reversal)
        => (reversal ? "Reversed: " : string.Empty)
            + "Paid " + supplierName + " directly (" + settlementNumber + ")" + RefTail(transactionRef);

    /// <summary>The supplier-side counterpart.</summary>
    public static string SettlementOnSupplier(string customerName, string? settlementNumber, string? transactionRef, bool reversal)
        => (reversal ? "Reversed: " : string.Empty)
            + "Paid by " + customerName + " on our behalf (" + settlementNumber + ")" + RefTail(transactionRef);

    /// <summary>A reason rides as <c>" — " + reason</c>.</summary>
    private static string ReasonTail(string? reason) => string.IsNullOrEmpty(reason) ? string.Empty : " — " + reason;

    /// <summary>The reference tail is trimmed-non-empty — a whitespace-only ref omits.</summary>
    private static string RefTail(string? transactionRef)
    {
        string? trimmed = DartText.Trim(transactionRef);
        // As in Purchase, this assumes a null input trims to an empty string rather than null.
        return trimmed!.Length == 0 ? string.Empty : " | Ref: " + trimmed;
    }

    /// <summary>
    /// The overpaid tail when <paramref name="overpaid"/> is above 0.009, else "(paid in full)"
    /// when the balance is <c>&lt;= 0</c>, else nothing.
    /// </summary>
    private static string PaidTail(decimal balance, decimal overpaid)
        => overpaid > 0.009m ? OverpaidTail(overpaid) : (balance <= 0 ? " (paid in full)" : string.Empty);
}
