using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// One sale (bill) – header row plus its line items, as detailed by the
/// sales preview form (FetchDlgPreview). Mirrors the legacy `sales`
/// table closely. Wholesale and retail sales share this shape; the
/// wholesale flow is distinguished by <see cref="PartyType"/>.
/// </summary>
public sealed record Sale
{
    public long Id { get; init; }

    /// <summary>
    /// Empty rather than null when the column is missing, so callers can format it without a null
    /// check.
    /// </summary>
    public string InvoiceNumber { get; init; } = string.Empty;

    /// <summary>Null for a walk-in retail customer.</summary>
    public long? CustomerId { get; init; }

    public string? CustomerName { get; init; }

    public string? CustomerPhone { get; init; }

    public string? CustomerAddress { get; init; }

    /// <summary>Bill date, <c>dd/MM/yyyy</c> – routes date handling through <c>LegacyDates</c>.</summary>
    public string SaleDate { get; init; } = string.Empty;

    public decimal Subtotal { get; init; }

    public decimal Discount { get; init; }

    public decimal Tax { get; init; }

    public decimal Total { get; init; }

    public decimal PaidAmount { get; init; }

    /// <summary>
    /// Balance is read as stored, not recomputed from Total and PaidAmount here.
    /// </summary>
    public decimal Balance { get; init; }

    /// <summary>Cash / Online / Card / Credit.</summary>
    public string PaymentMode { get; init; } = "Cash";

    /// <summary>Which account / till the money landed in (FetchDlgBillAcCash/Bank).</summary>
    public string? AccountLabel { get; init; }

    /// <summary>Cash / Credit – drives the Cash Sale / Credit Sale report split.</summary>
    public string SaleType { get; init; } = "Cash";

    public string? Notes { get; init; }

    /// <summary>Cached line count (legacy <c>itemcount</c>).</summary>
    public long ItemCount { get; init; }

    /// <summary>Cached total quantity (legacy <c>qty</c>).</summary>
    public decimal ItemQty { get; init; }

    public string Status { get; init; } = "Completed";

    /// <summary>
    /// Stored as an integer flag; only the value 1 reads as true, so any other value, including 2,
    /// is false.
    /// </summary>
    public bool IsWholesale { get; init; }

    /// <summary>
    /// Legacy <c>partytype</c>: NULL / "Party" / "Vendor" / "Retail Customer".
    /// Drives the Retail Sales vs Wholesale Sales split.
    /// </summary>
    public string? PartyType { get; init; }

    /// <summary>
    /// Same integer convention as IsWholesale: only 1 means printed.
    /// </summary>
    public bool IsPrinted { get; init; }

    public long? CreatedBy { get; init; }

    public string CreatedAt { get; init; } = string.Empty;

    public IReadOnlyList<SaleItem> Items { get; init; } = Array.Empty<SaleItem>();

    /// <summary>Parsed <see cref="SaleDate"/>, or null when it is unparseable.</summary>
    public DateTime? SaleDateValue => LegacyDates.TryParse(SaleDate);

    /// <summary>
    /// Exact, case-sensitive match, so "credit" or a padded value is not treated as a credit sale.
    /// </summary>
    public bool IsCreditSale => SaleType == "Credit";

    /// <summary>
    /// Strictly positive only; a zero or negative balance (overpayment) does not count as pending.
    /// </summary>
    public bool HasPendingBalance => Balance > 0;

    /// <summary>
    /// Exact match on "Deleted"; any other status, including a differently cased one, counts as
    /// live.
    /// </summary>
    public bool IsDeleted => Status == "Deleted";

    /// <summary>
    /// Amount paid beyond the bill total. Differences below a paisa are
    /// treated as rounding and count as nothing.
    /// </summary>
    public static decimal AdvanceKept(decimal total, decimal paid) =>
        paid - total > 0.009m ? paid - total : 0m;

    /// <summary>TotalProfit = sum of item profits (legacy sales view).</summary>
    public decimal TotalProfit => Items.Sum(i => i.Profit);

    /// <summary>
    /// Builds a sale from one header row; items are not read from the row and default to an empty
    /// list when none are passed, so TotalProfit is then zero.
    /// </summary>
    internal static Sale FromRow(DbRow r, IReadOnlyList<SaleItem>? items = null) => new()
    {
        Id = r.Long("id"),
        InvoiceNumber = r.TextOrEmpty("invoice_number"),
        CustomerId = r.NullableLong("customer_id"),
        CustomerName = r.Text("customer_name"),
        CustomerPhone = r.Text("customer_phone"),
        CustomerAddress = r.Text("customer_address"),
        SaleDate = r.TextOrEmpty("sale_date"),
        Subtotal = r.Dec("subtotal"),
        Discount = r.Dec("discount"),
        Tax = r.Dec("tax"),
        Total = r.Dec("total"),
        PaidAmount = r.Dec("paid_amount"),
        Balance = r.Dec("balance"),
        PaymentMode = r.Text("payment_mode") ?? "Cash",
        SaleType = r.Text("sale_type") ?? "Cash",
        AccountLabel = r.Text("account_label"),
        Notes = r.Text("notes"),
        Status = r.Text("status") ?? "Completed",
        IsWholesale = r.Long("is_wholesale") == 1,
        PartyType = r.Has("party_type") ? r.Text("party_type") : null,
        ItemCount = r.Long("item_count"),
        ItemQty = r.Dec("item_qty"),
        IsPrinted = r.Long("is_printed") == 1,
        CreatedBy = r.NullableLong("created_by"),
        CreatedAt = r.TextOrEmpty("created_at"),
        Items = items ?? Array.Empty<SaleItem>()
    };
}
