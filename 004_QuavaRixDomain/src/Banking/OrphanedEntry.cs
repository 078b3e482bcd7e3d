namespace QuavaRix.Domain.Banking;

/// <summary>
/// A ledger entry whose account row is gone. Paired with the bank name,
/// title and type so a report can say what each one was without a second
/// lookup.
/// </summary>
public sealed record OrphanedEntry(
    long Id,
    long AccountId,
    decimal Amount,
    string Direction,
    string TxnDate,
    string? Reference,
    string SourceType,
    long? SourceId,
    string? BankName,
    string? AccountTitle,
    string? AccountType);
