namespace QuavaRix.Domain.DataHealth.Khata;

using QuavaRix.Data;

/// <summary>Walks the database looking for what the broken builds left behind.</summary>
public static class KhataChecks
{
    /// <summary>
    /// Every diagnostic that has a cause on the database side.
    /// </summary>
    public static IReadOnlyList<IKhataCheck> All { get; } =
    [
        new BookingAdvanceCountedTwice(),
        new OverpaidAdvanceLost(),
        new CashWholesaleBillOnKhata(),
        new CancelledBillTraces(),
        new SupplierBillReturnOnShop(),
        new LinkedBalancesApart(),
        new SelfSettlements(),
        new OneSidedLinks(),
        new DuplicateInvoiceNumbers(),
        new OpeningBalanceWithoutRow(),
    ];

    /// <summary>Run every diagnostic, in order.</summary>
    public static IReadOnlyList<KhataCheckResult> RunAll(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        // All checks run inside one read, so every result sees the same state of the database; the
        // list is built before the read ends.
        return database.Read(s => All.Select(c => c.Run(s)).ToList());
    }
}
