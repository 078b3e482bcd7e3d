using System.Linq;
using QuavaRix.Data;
using QuavaRix.Domain.Settings;
namespace QuavaRix.Domain.Urdu;
/// <summary>The printed receipt's language: one choice per shop, never per
/// bill.
///
/// "en" prints the English receipt; "ur" prints the Urdu one.</summary>
public static class UrduReceipts
{
    /// <summary>
    /// These two codes are the only stored values for the receipt language.
    /// </summary>
    public const string English = "en";
    public const string Urdu = "ur";

    /// <summary>Always true: an Urdu receipt can always be printed.</summary>
    public static readonly bool PrintingAvailable = true;
}
/// <summary>
/// One Urdu value per distinct English name. <see cref="Kind"/> keeps the
/// namespaces apart: a customer and a product may share a spelling and
/// both translations are saved.
/// </summary>
public sealed record UrduName(string Kind, string English, string Urdu = "", string Source = "", string UpdatedAt = "")
{
    /// <summary>
    /// Saved translations are keyed by kind and English together, so one spelling can hold a
    /// product and a customer translation apart.
    /// </summary>
    public string Key => UrduNames.KeyOf(Kind, English);

    /// <summary>
    /// A whitespace-only Urdu value counts as no translation.
    /// </summary>
    public bool HasUrdu => !string.IsNullOrWhiteSpace(Urdu);
}
/// <summary>The namespaces a translation is saved under.</summary>
public static class UrduNameKind
{
    public const string Label = "label";
    public const string ShopInfo = "shop_info";
    public const string Product = "product";
    public const string Company = "company";
    public const string Category = "category";
    public const string Customer = "customer";
    public const string Supplier = "supplier";
    public const string Shop = "shop";

    /// <summary>
    /// The order here is the order the kinds are listed in; IsKnown reads this list, so a new kind
    /// needs both a constant and an entry.
    /// </summary>
    public static readonly IReadOnlyList<(string Kind, string Label)> All =
    [
        (Label, "Receipt words"),
        (ShopInfo, "Your shop"),
        (Product, "Products"),
        (Company, "Companies"),
        (Category, "Categories"),
        (Customer, "Customers"),
        (Supplier, "Suppliers"),
        (Shop, "Shops"),
    ];

    /// <summary>
    /// Comparison is exact and case-sensitive: "Product" is not known.
    /// </summary>
    public static bool IsKnown(string kind) => All.Any(k => k.Kind == kind);
}
/// <summary>The fixed words a printed receipt is built from.
///
/// Words are shared across documents on purpose: a receipt and a sales
/// report that say "Customer" must say the same thing in Urdu.</summary>
public static class UrduLabels
{
    /// <summary>
    /// Each word is an exact English key; a label changed on a receipt needs its new spelling here
    /// or it has no Urdu to show.
    /// </summary>
    public static readonly IReadOnlyList<string> Words =
    [
        // Receipt titles and the header block.
        "Sale Receipt", "Sale", "Invoice", "Invoice #", "Bill No",
        "Date", "Time", "Customer", "Walk-in", "Phone", "Ph", "Tel",
        "Address", "Cashier", "Received by", "Collected by", "Paid by",
        "Method", "Reference", "Note",
        // The goods block.
        "Item", "Qty", "Rate", "Price", "Amount", "Subtotal", "Discount",
        "Disc", "unit", "Tax / GST", "Tax", "Total", "Grand Total",
        // Payment.
        "Amount Paid", "Paid", "Paid now", "Cash", "Credit", "Partial",
        "Balance", "Change", "Advance", "Advance with us",
        // Khata: every state a bill or a customer can be in.
        "Previous Balance", "Previous due", "Current Balance",
        "This Bill Credit", "This Bill Balance", "Khata clear",
        "Khata now due", "Net due", "Total Pending",
        // Statements, receipts of money, books entries.
        "Account Summary", "Payment", "Payment Receipt", "Received",
        "Recovery Receipt", "Collection", "Ledger", "Opening Balance",
        "Closing Balance", "Debit",
        // Returns and notes, and the reasons an owner gives for them.
        "Return", "Written off", "Added to khata", "Credit Note", "Debit Note",
        "Bill reduced by", "Bill raised by", "Cash handed back", "On the whole bill",
        "The bill was too high", "The bill was too low", "Return (no bill)",
        "Return #", "Return total", "Damaged, not restocked", "Reason",
        // Bookings and gate passes.
        "Booking", "Booking value", "Booked at these rates", "Advance Receipt",
        "Gate Pass", "Storekeeper", "Shop", "Left", "Out",
        "Already paid for. This is not a bill.",
        // Quantities the way an owner writes them.
        "Bag", "Litre", "Kg", "Pack", "Bottle", "Piece",
        // Closings and summaries.
        "Signature", "Thank you for your business", "Sold", "Net",
        "Returns", "Returned", "Net Total", "Khata",
    ];

    /// <summary>Labels a shop need not give an Urdu word for.</summary>
    public static readonly IReadOnlySet<string> NotRequired = new HashSet<string>(StringComparer.Ordinal)
    {
        "Sold", "Net", "Returns", "Returned", "Net Total", "Khata",
    };
}
