#nullable enable
using System;
using System.Collections.Generic;
using QuavaRix.Data;

namespace QuavaRix.Domain.Banking;

public sealed record BankAccountUpserted(string Change, BankAccountSnapshot Account);

/// <summary>
/// One recorded transaction can touch several entries and accounts, so both are lists; Accounts
/// carries each affected account's new balance.
/// </summary>
public sealed record BankTransactionRecorded(
    string Kind,
    IReadOnlyList<BankEntrySnapshot> Entries,
    IReadOnlyList<BankAccountBalance> Accounts);

/// <summary>
/// A deletion removes one entry and reports the one account's balance after it.
/// </summary>
public sealed record BankTransactionDeleted(BankEntrySnapshot Entry, BankAccountBalance Account);

// One entry of a register page, paired with the account's balance as of that entry.
public sealed record BankPosting(BankEntrySnapshot Entry, decimal AccountBalance);

// Money in, money out and the count of a register page.
public sealed record BankTotals(decimal MoneyIn, decimal MoneyOut, int Count);

/// <summary>
/// Holdings split by account type: the total in bank accounts and the total in wallets.
/// </summary>
public sealed record BankHeldByType(decimal Bank, decimal Wallet);

// Statement-style projection over one account for a date range: the account's balance at the start of the period, then the
// entries in the period.
public sealed record BankStatement(
    BankAccount Account,
    DateTime? From,
    DateTime? To,
    decimal Opening,
    decimal MoneyIn,
    decimal MoneyOut,
    int Count,
    IReadOnlyList<BankTransaction> Entries)
{
    /// <summary>
    /// Money out is subtracted, so MoneyOut is held as a positive amount. Example: Opening 500,
    /// MoneyIn 120, MoneyOut 80 gives Closing 540.
    /// </summary>
    public decimal Closing => Opening + MoneyIn - MoneyOut;
}
