using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Ledger;

/// <summary>
/// One party's ledger with its running figures -- the joined view every statement
/// screen shows: the statements' transactions, the balance after each one, and the
/// party's own totals.
/// </summary>
public sealed record ShopStatement(
    Shop Shop,
    IReadOnlyList<StatementLine> Lines,
    ShopSaleTotals Totals,
    TwoWayTotals Purchases)
{
    /// <summary>True when the statement has no transactions.</summary>
    public bool IsEmpty => Lines.Count == 0;
}
