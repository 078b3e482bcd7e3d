namespace QuavaRix.Domain.DataHealth.Stock;

using QuavaRix.Data;

/// <summary>
/// The stock-and-order checks of data health.
/// </summary>
/// <remarks>
/// These are reports, not repairs.
/// </remarks>
public static class StockChecks
{
    /// <summary>
    /// Run reports the checks in this order, so the order of reports follows this list.
    /// </summary>
    public static IReadOnlyList<IStockCheck> All { get; } =
    [
        new ImportClearedRatesCheck(),
        new OrphanedSupplierBillsCheck(),
        new BillsWithoutStockHistoryCheck(),
        new OverpaidPurchaseExcessCheck(),
        new DeletedPurchaseDeliveredCheck(),
        new DeliveredLinesWithoutBatchCheck(),
        new FalseReturnCancelMovementCheck(),
    ];

    /// <summary>Every check's outcome, in order. Reads only.</summary>
    public static IReadOnlyList<StockCheckResult> Run(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Every check runs inside one Read call, and the list is materialised before that call
        // returns. The lazy Select must not outlive the session.
        return database.Read(s => All.Select(c => Run(s, c)).ToList());
    }

    public static StockCheckResult Run(DbSession session, IStockCheck check)
    {
        // The session itself is not null-checked here. Each check's Find does that check.
        ArgumentNullException.ThrowIfNull(check);
        return new StockCheckResult(check.Bug, check.Title, check.Explanation, check.Find(session));
    }
}
