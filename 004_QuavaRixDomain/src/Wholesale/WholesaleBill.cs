using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// A wholesale bill *before* it is committed.
/// <para>
/// Unlike a POS sale this is against a <b>known party</b>: a shop sells to a
/// (possibly unnamed) counter customer, a supplier buys into stock. So the draft
/// carries an explicit party reference, and the item's <see cref="SaleType"/>
/// defaults to <c>"Credit"</c> because wholesale is a credit business.
/// A supplier bill is recognised by <see cref="IsSupplierBill"/>.
/// </para>
/// </summary>
public sealed record WholesaleBillDraft
{
    /// <summary><c>shop</c> or <c>supplier</c>.</summary>
    public string PartyType { get; init; } = "shop";
    /// <summary><c>null</c> = an unnamed walk-in counter customer (shop only).</summary>
    public long? PartyId { get; init; }
    /// <summary>
    /// These fields may be null, including for a walk-in customer whose PartyId is null.
    /// </summary>
    public string? PartyName { get; init; }
    public string? PartyPhone { get; init; }
    public string? PartyAddress { get; init; }
    /// <summary>
    /// Null leaves the choice of sale date to whatever saves the draft.
    /// </summary>
    public DateTime? SaleDate { get; init; }
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Tax { get; init; }
    public decimal Total { get; init; }
    public decimal PaidAmount { get; init; }
    /// <summary>
    /// Stored exactly as supplied. Nothing here derives it from Total minus PaidAmount or checks
    /// that the amounts agree.
    /// </summary>
    public decimal Balance { get; init; }
    /// <summary>
    /// Defaults to "Cash" while SaleType defaults to "Credit". Nothing in this record reconciles
    /// the two, so a caller that sets only one of them gets the other default.
    /// </summary>
    public string PaymentMode { get; init; } = "Cash";
    public long? AccountId { get; init; }
    /// <summary>Credit by default for wholesale.</summary>
    public string SaleType { get; init; } = "Credit";
    public string? Notes { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a draft built without items holds zero lines rather than
    /// null.
    /// </summary>
    public IReadOnlyList<QuavaRix.Domain.Sales.SaleLineDraft> Items { get; init; } = Array.Empty<QuavaRix.Domain.Sales.SaleLineDraft>();

    /// <summary>True when <see cref="PartyType"/> is <c>"supplier"</c>.</summary>
    public bool IsSupplierBill => PartyType == "supplier";
}

/// <summary>
/// The outcome of a successful (or idempotent) wholesale save.
/// </summary>
public sealed record PostedWholesaleBill(
    long BillId,
    string BillUuid,
    InvoiceNumber Invoice,
    string Now,
    /// <summary><c>"shop"</c> (customeraccount) or <c>"supplier"</c> (supplieraccount).</summary>
    string PartyType,
    long PartyId,
    IReadOnlyList<PostedLine> Lines,
    IReadOnlyList<Domain.Ledger.WrittenLedgerRow> Ledger,
    Domain.Parties.LedgerKey LedgerKey,
    /// <summary>The drawer leg for a Cash bill; null for Bank/Card/Credit.</summary>
    Domain.Banking.BankPosting? Posting);
