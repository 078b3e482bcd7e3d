using QuavaRix.Core;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.Purchases;

/// <summary>
/// What changing the bill type does to the payment fields: switching to
/// Cash empties the paid amount, sets the mode to cash and clears the
/// chosen account; switching to Credit empties it too, so a leftover
/// half-typed amount cannot survive a switch back.
/// </summary>
public sealed record PurchaseTypeChange(
    string? PaidText, string? PaymentMode, bool ClearAccount);

/// <summary>
/// Labels, messages and rules for the purchase entry form; every member is static and reads only
/// what it is given.
/// </summary>
public static class PurchaseFormRules
{
    /// <summary>The validation messages</summary>
    public const string SupplierRequired = "Please select a supplier";
    public const string ProductNotPicked =
        "One or more rows have a product typed but not picked from the list " +
        "— please select the product from the dropdown, or clear the search " +
        "text.";
    public const string NoItems = "Please add at least one item";

    public const string InvoiceNumberTaken =
        "That purchase number was already used. The form has a new number " +
        "now: press Save again.";

    /// <summary>Shown above the form while an advance booking is being made</summary>
    public const string AdvanceBookingBanner =
        "Advance Booking: Stock will NOT be updated until you confirm " +
        "delivery. Supplier balance is recorded immediately.";

    /// <summary>Shown above the item rows</summary>
    public const string AdjustmentsHint =
        "Discount and taxes are entered on each item row above. In Rs. they " +
        "apply to the whole line, not to each unit.";

    public const string NoShops =
        "No shops yet — add one on the Wholesale screen.";

    public const string PrefillWarning =
        "This quantity is for purchasing your in-stock item — it is the " +
        "figure entered when the product was created, not a count of the " +
        "shelf. Enter what you actually bought on this bill. If part of it " +
        "was already sold by hand, correct the shelf figure afterwards from " +
        "Inventory.";

    public const string CashPaidHelper =
        "Leave empty when paid in full. Type what was paid now: the rest " +
        "goes to the supplier's khata.";

    /// <summary>
    /// Each label matches a case in ParseType below, so the two stay inverses; a new PurchaseType
    /// needs both.
    /// </summary>
    public static string Label(PurchaseType type) => type switch
    {
        PurchaseType.Cash => "Cash",
        PurchaseType.Credit => "Credit",
        PurchaseType.AdvanceBooking => "Advance Booking",
        _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };

    /// <exception cref="ArgumentOutOfRangeException">Not a PurchaseType name</exception>
    public static PurchaseType ParseType(string label) => label switch
    {
        "Cash" => PurchaseType.Cash,
        "Credit" => PurchaseType.Credit,
        "Advance Booking" => PurchaseType.AdvanceBooking,
        _ => throw new ArgumentOutOfRangeException(nameof(label), label,
            "Unknown purchase type."),
    };

    /// <summary>The account switches follow the type.</summary>
    public static PurchaseTypeChange OnTypeChanged(PurchaseType type, decimal total) => type switch
    {
        PurchaseType.Cash => new(string.Empty, "Cash", true),
        PurchaseType.Credit => new(string.Empty, null, false),
        _ => new(null, null, false),
    };

    /// <summary>What counts as paid: the typed figure, unless Cash with nothing typed, which pays in full</summary>
    public static decimal PaidOf(
        PurchaseType type, decimal typed, bool typedGiven, decimal total) =>
        type != PurchaseType.Cash || typedGiven
            ? Math.Max(0m, typed) : total;

    /// <summary>
    /// Only Advance Booking changes the wording; Cash and Credit share the same label.
    /// </summary>
    public static string PaidFieldLabel(PurchaseType type) =>
        type == PurchaseType.AdvanceBooking
            ? "Advance Payment (Rs.)" : "Amount Paid (Rs.)";

    public static string SaveLabel(PurchaseType type) =>
        type == PurchaseType.AdvanceBooking
            ? "Save Advance Booking" : "Save Purchase";

    /// <summary>
    /// The same list as PaymentMethods.All, so the form offers exactly the modes the payments side
    /// knows.
    /// </summary>
    public static IReadOnlyList<string> PaymentModes => PaymentMethods.All;

    /// <summary>
    /// Pre-fill a row from a picked product, at its purchase price.
    /// </summary>
    public static PurchaseFormLine LineFor(Product product, decimal quantity = 1m)
    {
        // A product is required; its purchase price becomes the row price and both taxes start as
        // percentages at zero.
        ArgumentNullException.ThrowIfNull(product);

        return new(
            ProductId: product.Id,
            ProductName: product.Name,
            SearchText: null,
            BatchNumber: null,
            ExpiryDate: null,
            Quantity: quantity,
            UnitType: product.UnitType,
            PackSize: null,
            Price: product.PurchasePrice,
            Discount: 0m,
            DiscountIsPercent: false,
            SaleTax: 0m,
            SaleTaxIsPercent: true,
            IncomeTax: 0m,
            IncomeTaxIsPercent: true);
    }

    /// <summary>
    /// The price column, kept whole.
    /// </summary>
    public static string PriceText(decimal price) => DartText.ToStringAsFixed(price, 0);

    /// <summary>
    /// Shows a whole quantity as <c>12</c>, not <c>12.0</c>.
    /// </summary>
    public static string PrefillQuantityText(decimal quantity)
    {
        var value = Dec.ToReal(quantity);

        // Only a quantity equal to its rounded value drops the decimals; for example 12.0 shows as
        // 12 while 12.5 keeps its fraction.
        return value == Math.Round(value)
            ? DartText.ToStringAsFixed(value, 0)
            : DartText.ToDartString(value);
    }

    /// <summary>Invoice and advance-booking date, 2020 through one year ahead</summary>
    public static (DateOnly First, DateOnly Last) PurchaseDateRange(DateOnly today) =>
        (new DateOnly(2020, 1, 1), today.AddDays(365));

    /// <summary>Expiry date, from yesterday through ten years ahead</summary>
    public static (DateOnly First, DateOnly Last) ExpiryDateRange(DateOnly today) =>
        (today.AddDays(-1), today.AddDays(3650));

    /// <summary>
    /// Parses what the money fields hold, treating anything unreadable as
    /// zero — blank or half-typed text reads as nothing rather than as an
    /// error.
    /// </summary>
    public static decimal ParseAmount(string? text) =>
        decimal.TryParse(
            DartText.Trim(text), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value) ? value : 0m;

    /// <summary>
    /// The account the payment is posted to, as chosen on the form; null
    /// when none is chosen.
    /// </summary>
    public static long? AccountToPost(PurchaseForm form) => form.ChosenAccountId;

    /// <summary>
    /// The form state as a write, or a DomainException naming what the
    /// biller has missed.
    /// </summary>
    /// <exception cref="DomainException">A supplier or line is missing</exception>
    public static NewPurchase Build(
        PurchaseForm form, Func<string> newInvoiceNumber)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(newInvoiceNumber);

        if (form.SupplierId is not { } supplierId)
        {
            throw new DomainException(
                "supplier_required", SupplierRequired, "supplier");
        }

        // A row with search text but no picked product is refused outright rather than dropped, so
        // a half-finished pick never vanishes from the bill unnoticed.
        if (form.Lines.Any(line =>
            line.ProductId is null && !DartText.IsBlank(line.SearchText)))
        {
            throw new DomainException(
                "product_not_picked", ProductNotPicked, "lines");
        }

        // Only rows marked saved become bill items; the product check above has already run over
        // every row, saved or not.
        var lines = form.Lines.Where(l => l.IsSaved).ToList();

        if (lines.Count == 0)
        {
            throw new DomainException("no_items", NoItems, "lines");
        }

        // The summary is taken over all form rows, not just the saved ones kept above, so the bill
        // totals and its item list are built from different row sets.
        var summary = PurchaseCalculator.Summarise(form.Lines, form.TypedPaid);

        // Cash with nothing typed pays in full; otherwise what is typed is
        // paid and the rest stays on the supplier's khata.
        var paidNow = PaidOf(
            form.Type, form.TypedPaid, form.PaidTyped, summary.Total);

        // Clamped at zero so overpaying leaves no negative balance; for example a total of 5000
        // with 6000 typed stores 6000 paid and 0 outstanding.
        var outstanding = Math.Max(0m, summary.Total - paidNow);

        // A blank invoice number gets a fresh one.
        var invoiceNumber = DartText.Trim(form.InvoiceNumber);

        return new NewPurchase(
            InvoiceNumber:
                invoiceNumber.Length == 0 ? newInvoiceNumber() : invoiceNumber,
            SupplierInvoiceNo: form.SupplierInvoiceNo.BlankToNull(),
            SupplierId: supplierId,
            PurchaseDate: form.PurchaseDate,
            Subtotal: summary.Subtotal,
            Discount: summary.Discount,
            Tax: summary.Tax,
            Total: summary.Total,
            PaidAmount: paidNow,
            Balance: outstanding,
            PaymentMode: form.PaymentMode,
            Notes: form.Notes.BlankToNull(),
            Status: form.Type == PurchaseType.AdvanceBooking
                ? "Ordered" : "Completed",
            Items: lines.Select(l => new NewPurchaseItem(
                ProductId: l.ProductId!.Value,
                ProductName: l.ProductName,
                BatchNumber: l.BatchNumber.BlankToNull(),
                ExpiryDate: l.ExpiryDate,
                Quantity: l.Quantity,
                UnitType: l.UnitType,
                PackSize: l.PackSize,
                PurchasePrice: l.Price,
                Total: l.Quantity * l.Price,
                ItemDiscount: l.Discount,
                ItemDiscountIsPercent: l.DiscountIsPercent,
                ItemSaleTax: l.SaleTax,
                ItemSaleTaxIsPercent: l.SaleTaxIsPercent,
                ItemIncomeTax: l.IncomeTax,
                ItemIncomeTaxIsPercent: l.IncomeTaxIsPercent)).ToList());
    }

    /// <summary>
    /// Trims as well as nulling, so stored text never keeps leading or trailing spaces.
    /// </summary>
    private static string? BlankToNull(this string? text)
    {
        var trimmed = DartText.Trim(text);

        return trimmed.Length == 0 ? null : trimmed;
    }
}
