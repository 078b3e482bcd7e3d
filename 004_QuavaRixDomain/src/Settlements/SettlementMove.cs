using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Recovery;

namespace QuavaRix.Domain.Settlements;

/// <summary>
/// The account effect of one settlement: one post on each party's ledger, plus the sale and
/// purchase allocations recorded alongside it.
/// </summary>
public sealed record SettlementMove(
    Posted OnCustomer,
    Posted OnSupplier,
    IReadOnlyList<SaleAllocation> Sales,
    IReadOnlyList<PurchaseSettled> Purchases);

/// <summary>
/// A recorded settlement's id (for revert wiring), identity, display number, and move.
/// </summary>
public sealed record SettlementWrite(long SettlementId, string SettlementUuid, string SettlementNumber, SettlementMove Move);
