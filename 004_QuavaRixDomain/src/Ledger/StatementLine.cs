using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Ledger;

/// <summary>One row of a party statement.</summary>
public sealed record StatementLine(
    LedgerEntry Entry,
    decimal Balance,
    StatementTag Tag,
    string Headline,
    IReadOnlyList<string> Items,
    string Reference)
{
    /// <summary>The Dr column — a charge against the party.</summary>
    public decimal? Debit => Entry.Amount > 0 ? Entry.Amount : null;

    /// <summary>The Cr column — a charge the other way.</summary>
    public decimal? Credit => Entry.Amount <= 0 ? Math.Abs(Entry.Amount) : null;

    /// <summary>The Particulars cell: the transaction's note or, for rows that have
    /// none, the goods involved.</summary>
    public string Particulars => LedgerNote.Particulars(Entry.Description, Items, "—");
}

/// <summary>
/// What <c>CustomerAccount.aspx</c> renders besides the ledger rows.
/// </summary>
/// <param name="TwoWay">The two-way position, or <c>null</c> when the customer is not a
/// two-way party.</param>
public sealed record CustomerStatement(
    Customer Customer,
    IReadOnlyList<StatementLine> Lines,
    CustomerSaleTotals Totals,
    TwoWayTotals? TwoWay)
{
    /// <summary>The customer's stored balance.</summary>
    public decimal Outstanding => Customer.Balance;

    /// <summary>The label of the stored balance — <c>Net Balance</c> when the customer is a
    /// two-way party.</summary>
    public string OutstandingLabel => TwoWay == null ? "Outstanding" : "Net Balance";

    /// <summary><c>FromAdvance &gt; 0</c>.</summary>
    public bool ShowsFromAdvance => Totals.FromAdvance > 0.009m;

    /// <summary><c>Transaction.Count == 0</c>.</summary>
    public bool IsEmpty => Lines.Count == 0;
}

/// <summary>
/// What <c>SupplierReport.aspx</c> renders besides the ledger rows.
/// </summary>
public sealed record SupplierStatement(
    Supplier Supplier,
    IReadOnlyList<StatementLine> Lines,
    PurchaseTotals Totals,
    SupplierSaleTotals? SaleTotals)
{
    /// <summary>The grand bill count: consignment invoices plus sale bills.</summary>
    public long Bills => Totals.Consignments + (SaleTotals?.SaleBills ?? 0);

    /// <summary><c>Supplier.Balance</c> — negative means they owe us.</summary>
    public decimal Payable => Supplier.Balance;

    /// <summary>The label on that figure, by its sign.</summary>
    public string PayableLabel => Payable < 0 ? "They Owe You" : "Payable";

    /// <summary><c>Transaction.Count == 0</c>.</summary>
    public bool IsEmpty => Lines.Count == 0;
}
