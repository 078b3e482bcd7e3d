namespace QuavaRix.Domain.Ledger;

/// <summary>One row of a party's ledger: the party, the transaction type, the amount, the balance
/// after it, the description and dates, and the optional reference, author and payment mode.</summary>
public sealed record LedgerRow(string EntityType, long EntityId, string TransactionType, decimal Amount, decimal BalanceAfter, string Description, string TransactionDate, string CreatedAt, long? ReferenceId = null, string? ReferenceType = null, long? CreatedBy = null, string? PaymentMode = null);

/// <summary>
/// The identifiers a written ledger row gets back after it is stored.
/// </summary>
public sealed record WrittenLedgerRow(long Id, string Uuid);
