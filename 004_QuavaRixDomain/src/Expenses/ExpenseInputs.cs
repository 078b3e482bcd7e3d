/*
 * Immutable input records for recording a manual expense, an opening-balance expense, and a
 * partial edit where null fields keep stored values.
 */
namespace QuavaRix.Domain.Expenses;

public sealed record ExpenseInput(string Category, string Description, decimal Amount, string PaymentMode, DateTime ExpenseDate, long? AccountId = null);
public sealed record OpeningBalanceExpenseInput(decimal Amount, DateOnly UpTo, string? Description = null);
public sealed record ExpenseChanges(string? Category = null, string? Description = null, decimal? Amount = null, string? PaymentMode = null, DateTime? ExpenseDate = null, string? Notes = null, bool ClearNotes = false);
