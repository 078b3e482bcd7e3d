namespace QuavaRix.Domain.Parties;

/// <summary>Identifies a dealer account across both shops and suppliers.</summary>
public readonly record struct LedgerKey(string Type, long Id);

/// <summary>
/// Records the balance after a change together with the amount applied.
/// </summary>
public sealed record BalanceMove(string Type, long Id, decimal BalanceAfter, decimal Amount);
