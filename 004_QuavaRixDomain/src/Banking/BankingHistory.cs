/*
 * Builds immutable snapshots of bank account and bank transaction rows, each paired with an
 * identity string that RowIdentity resolves through the same DbSession. Accounts are read straight
 * from the bank_accounts table by id. Transactions are copied from a BankTransaction the caller
 * has already loaded. A slimmer balance-only record is also declared.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Banking;

public sealed record BankAccountSnapshot(
    string Uuid, long Id, string AccountType, string BankName,
    string AccountTitle, string? AccountNumber, string? Branch,
    decimal OpeningBalance, decimal Balance, string? Notes, bool IsActive,
    long? CreatedBy, string CreatedAt, string? UpdatedAt)
{
    public static BankAccountSnapshot Read(DbSession session, long accountId)
    {
        // A missing id throws here rather than returning null, so callers must pass an account
        // that exists in this session.
        DbRow r = session.QuerySingleOrDefault(
            "SELECT * FROM bank_accounts WHERE id = @accountId",
            new { accountId })
            ?? throw new InvalidOperationException(
                $"bank_accounts row {accountId} does not exist.");

        return new BankAccountSnapshot(
            Uuid: RowIdentity.For(session, "bank_accounts", accountId),
            Id: accountId,
            AccountType: r.TextOrEmpty("account_type"),
            BankName: r.TextOrEmpty("bank_name"),
            AccountTitle: r.TextOrEmpty("account_title"),
            AccountNumber: r.Text("account_number"),
            Branch: r.Text("branch"),
            OpeningBalance: r.Dec("opening_balance"),
            Balance: r.Dec("balance"),
            Notes: r.Text("notes"),
            IsActive: r.Bool("is_active", true),
            CreatedBy: r.NullableLong("created_by"),
            CreatedAt: r.TextOrEmpty("created_at"),
            UpdatedAt: r.Text("updated_at"));
    }
}

public sealed record BankEntrySnapshot(
    string Uuid, long Id, string AccountUuid, long AccountId,
    string Direction, decimal Amount, decimal BalanceAfter,
    string TxnDate, string? Category, string? Reference, string? Notes,
    string? SourceType, long? SourceId, long? CreatedBy, string CreatedAt)
{
    /// <summary>
    /// Makes two identity lookups: one for the transaction and one for its account. The account
    /// lookup passes the same "bank_accounts" table name and id that Read uses.
    /// </summary>
    public static BankEntrySnapshot Of(DbSession session, BankTransaction t)
    {
        return new BankEntrySnapshot(
            Uuid: RowIdentity.For(session, "bank_transactions", t.Id),
            Id: t.Id,
            AccountUuid: RowIdentity.For(session, "bank_accounts", t.AccountId),
            AccountId: t.AccountId,
            Direction: t.Direction,
            Amount: t.Amount,
            BalanceAfter: t.BalanceAfter,
            TxnDate: t.TxnDate,
            Category: t.Category,
            Reference: t.Reference,
            Notes: t.Notes,
            SourceType: t.SourceType,
            SourceId: t.SourceId,
            CreatedBy: t.CreatedBy,
            CreatedAt: t.CreatedAt);
    }
}

/// <summary>
/// Holds only the identity pair and balance, a narrower shape than BankAccountSnapshot.
/// </summary>
public sealed record BankAccountBalance(string Uuid, long Id, decimal Balance);
