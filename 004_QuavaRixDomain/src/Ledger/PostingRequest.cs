namespace QuavaRix.Domain.Ledger;

/// <summary>What posting one ledger movement needs to know.</summary>
public sealed record PostingRequest(string SourceSide, long SourceId, decimal Delta, string TransactionType, string Description, long? ReferenceId = null, string? ReferenceType = null, long? CreatedBy = null, string? PaymentMode = null, string? TransactionDate = null, string? BalanceStamp = null);
