using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Bank;

/// <summary>
/// Every <see cref="IBankCheck"/> the data-health run offers. None of these mutate: each names
/// what it found and explains what would make it right.
/// </summary>
public static class BankChecks
{
    /// <summary>
    /// Every check, in the order they run.
    /// </summary>
    public static IReadOnlyList<IBankCheck> All { get; } = new IBankCheck[]
    {
        new EndorsedChequeCashRecoveries(),
        new ExpensesMissingTheirDefaultAccount(),
        new RecoveriesMissingTheirDefaultAccount(),
        new PurchasesMissingTheirDefaultAccount(),
        new ExpenseEntriesLeftBehind(),
        new SupplierReceiptsNeverPosted(),
        new DepositEntriesOutOfStep(),
        new RecoveryEntriesNamingTheCustomer(),
        new ShopChequesDepositedButNotPosted(),
        new ClosedDaysWithShopPayments(),
    };

    /// <summary>Runs them all against one session.</summary>
    public static IReadOnlyList<BankCheckResult> RunAll(DbSession session)
    {
        // Each check runs in turn on the one session, in the order of All; the list is
        // materialised so every check has run before the caller sees any result.
        return All.Select(c => c.Run(session)).ToList();
    }

    /// <summary>Runs them all, reading from scratch.</summary>
    public static IReadOnlyList<BankCheckResult> RunAll(AgroDatabase database)
    {
        // A null database throws here rather than inside the read.
        ArgumentNullException.ThrowIfNull(database);

        // One read session serves every check, so all results describe the same state of the
        // books.
        return database.Read(RunAll);
    }

    /// <summary>The check with this <see cref="IBankCheck.Code"/> — what a confirmed fix is addressed to.</summary>
    public static IBankCheck? ByCode(string code) =>
        All.FirstOrDefault(c => c.Code == code);
}
