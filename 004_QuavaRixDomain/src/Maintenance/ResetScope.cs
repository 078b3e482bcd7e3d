namespace QuavaRix.Domain.Maintenance;

/// <summary>
/// How much a data reset clears. The desktop names them SalesOnly, EverythingExceptSetup and
/// FactoryReset; MasterDataIncluded is the Everything reset.
/// </summary>
public enum ResetScope
{
    TransactionsOnly,
    SalesOnly = TransactionsOnly,
    Everything,
    EverythingExceptSetup = Everything,
    MasterDataIncluded = Everything,
    FactoryReset,
}
