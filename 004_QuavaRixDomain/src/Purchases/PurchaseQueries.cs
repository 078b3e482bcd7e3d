using QuavaRix.Data;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Purchases;

/// <summary>The status chips over the purchase list</summary>
public static class PurchaseListFilter
{
    public const string All = "All";
    public const string Ordered = "Ordered";
    public const string Completed = "Completed";

    public static readonly IReadOnlyList<string> Chips = [All, Ordered, Completed];
}

public sealed record PurchaseListStats(
    int Records, decimal Total, decimal Pending, int AdvanceBooked);

public static class PurchaseQueries
{
    /// <summary>
    /// A supplier's purchase totals — what the bills say. The running
    /// balance lives on the dues screen.
    /// </summary>
    public static PurchaseTotals SupplierTotals(
        AgroDatabase database, long supplierId)
    {
        ArgumentNullException.ThrowIfNull(database);

        return database.Read(session =>
            StatementQueries.SupplierPurchaseTotals(session, supplierId));
    }

    /// <summary>
    /// Every supplier's purchase totals at once, keyed by supplier id.
    /// </summary>
    public static IReadOnlyDictionary<long, PurchaseTotals>
        AllSupplierTotals(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);

        return database.Read(StatementQueries.AllPurchaseTotals);
    }

    /// <summary>
    /// The list the way the biller reads it: the invoice, the supplier's
    /// own number, or the supplier's name, matched case-insensitively,
    /// narrowed to the picked status chip.
    /// </summary>
    public static IReadOnlyList<Purchase> Filter(
        IEnumerable<Purchase> purchases, string? search,
        string statusChip = PurchaseListFilter.All)
    {
        ArgumentNullException.ThrowIfNull(purchases);

        // Lower-casing both sides with the invariant culture and comparing ordinally gives a
        // case-insensitive match that does not depend on the machine's culture.
        var q = (search ?? string.Empty).ToLowerInvariant();

        // An empty search keeps every row, and a missing supplier number or name simply fails to
        // match instead of throwing.
        return purchases.Where(p =>
            (q.Length == 0
                || p.InvoiceNumber.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                || (p.SupplierInvoiceNo?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) ?? false)
                || (p.SupplierName?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) ?? false))
            && (statusChip == PurchaseListFilter.All
                || p.Status == statusChip))
            .ToList();
    }

    /// <summary>
    /// Pending sums stored balances, and AdvanceBooked counts Ordered rows among the filtered set
    /// only, so stats follow the current search and chip.
    /// </summary>
    public static PurchaseListStats Stats(IReadOnlyCollection<Purchase> filtered)
    {
        ArgumentNullException.ThrowIfNull(filtered);

        return new PurchaseListStats(
            Records: filtered.Count,
            Total: filtered.Sum(p => p.Total),
            Pending: filtered.Sum(p => p.Balance),
            AdvanceBooked: filtered.Count(p => p.Status == "Ordered"));
    }

    /// <summary>
    /// Booked for a pending advance booking; otherwise Partial while a
    /// balance remains, else Paid.
    /// </summary>
    public static string Badge(Purchase purchase)
    {
        ArgumentNullException.ThrowIfNull(purchase);

        if (purchase.Status == "Ordered")
        {
            return "Booked";
        }

        // Any positive balance reads as Partial; a zero or negative balance reads as Paid.
        return purchase.Balance > 0m ? "Partial" : "Paid";
    }

    /// <summary>
    /// Two chips, two messages: a pick that comes back empty is the filter
    /// rather than the data.
    /// </summary>
    public static string EmptyMessage(string statusChip) =>
        statusChip == PurchaseListFilter.All
            ? "No purchases found"
            : $"No {statusChip} purchases";

    /// <summary>Row actions are offered per status: Complete only while Ordered, Pay only once Completed</summary>
    public static (bool CanComplete, bool CanPayBalance) RowActions(Purchase purchase)
    {
        ArgumentNullException.ThrowIfNull(purchase);

        // At most one action is ever offered, and a status that is neither Ordered nor Completed
        // gets neither.
        return (
            CanComplete: purchase.Status == "Ordered",
            CanPayBalance: purchase.Status == "Completed");
    }

    /// <summary>
    /// Delete's warning wording: taking a Completed bill's stock back out
    /// is irreversible; an Ordered booking moved nothing.
    /// </summary>
    public static string DeleteWarning(Purchase purchase)
    {
        ArgumentNullException.ThrowIfNull(purchase);

        // Any status other than Completed, not just Ordered, receives the booking wording.
        return purchase.Status == "Completed"
            ? "The stock will be taken back off the product. This cannot be undone."
            : "The advance booking record will be deleted. Stock is not affected.";
    }
}
