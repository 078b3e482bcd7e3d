namespace QuavaRix.Domain.Ledger;

/// <summary>
/// Shared statement projection for the statement exporters: the ledger rows, the totals
/// keyed by name and the line-to-sale item map.
/// </summary>
public static class StatementExportData
{
    /// <summary>
    /// The statement's ledger rows in its descending order — <see
    /// cref="StatementLine.Entry"/> unwrapped.
    /// </summary>
    public static IReadOnlyList<LedgerEntry> Entries(IEnumerable<StatementLine> lines)
        => lines.Select(l => l.Entry).ToList();

    /// <summary>
    /// <see cref="CustomerSaleTotals"/>'s figures keyed by name.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> Totals(CustomerSaleTotals totals)
    {
        ArgumentNullException.ThrowIfNull(totals);
        // Ordinal keys keep lookups exact and culture-independent, so an exporter asking for
        // "fromAdvance" must match its case exactly.
        return new Dictionary<string, decimal>(StringComparer.Ordinal)
        {
            ["sales"] = totals.Sales,
            ["paid"] = totals.Paid,
            ["fromAdvance"] = totals.FromAdvance,
            ["balance"] = totals.Balance,
        };
    }

    /// <summary>
    /// <see cref="PurchaseTotals"/>'s figures keyed by name.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> Totals(PurchaseTotals totals)
    {
        ArgumentNullException.ThrowIfNull(totals);
        // Consignments is a count held as a long; it widens to decimal in this map alongside the
        // money figures.
        return new Dictionary<string, decimal>(StringComparer.Ordinal)
        {
            ["business"] = totals.Business,
            ["paid"] = totals.Paid,
            ["payable"] = totals.Payable,
            ["consignments"] = totals.Consignments,
        };
    }

    /// <summary>
    /// Groups the statement's item lines by the transaction each belongs to. Lines of the
    /// same reference carry the same <see cref="StatementLine.Items"/>, so the first
    /// suffices; lines without a <see cref="LedgerEntry.ReferenceId"/> are left out.
    /// </summary>
    public static IReadOnlyDictionary<long, IReadOnlyList<string>> ItemsBySale(
        IEnumerable<StatementLine> lines)
        => lines
            .Where(l => l.Entry.ReferenceId.HasValue)
            .GroupBy(l => l.Entry.ReferenceId!.Value)
            .ToDictionary(g => g.Key, g => g.First().Items);
}
