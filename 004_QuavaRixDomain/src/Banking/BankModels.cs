using QuavaRix.Core;

namespace QuavaRix.Domain.Banking;

/// <summary>The input for creating or editing a bank account.</summary>
/// <remarks>
/// There is no balance here. A new account's balance is its opening
/// balance and nothing else: money arrives only as a posting, recorded by
/// <see cref="BankRepository.AddTransaction"/> or a sale or purchase.
/// </remarks>
public sealed record BankAccountInput(
    AccountType Type,
    string BankName,
    string AccountTitle,
    string? AccountNumber = null,
    string? Branch = null,
    decimal OpeningBalance = 0m,
    string? Notes = null);

/// <summary>
/// One money-in or money-out entry against a bank account, supplied by a
/// caller rather than posted by the system when a sale or purchase is made.
/// </summary>
/// <param name="AccountId">The account to post to.</param>
/// <param name="Direction"><c>"in"</c> or <c>"out"</c>.</param>
/// <param name="Amount">The amount; <c>Direction</c> carries the sign.</param>
/// <param name="Category">For example <c>"Fuel"</c> or <c>"Electricity"</c>.</param>
/// <param name="Reference">A receipt or cheque number.</param>
public sealed record BankEntryInput(
    long AccountId,
    string Direction,
    decimal Amount,
    DateTime TxnDate,
    string? Category = null,
    string? Reference = null,
    string? Notes = null);

/// <summary>
/// Money moving between two of the shop's own banking channels:
/// money out of one and money in of the other.
/// </summary>
/// <param name="Amount">The amount moved.</param>
/// <param name="FromAccountId">The account the money leaves.</param>
/// <param name="ToAccountId">The account the money reaches.</param>
/// <param name="Reference">A common reference for the transfer.</param>
/// <remarks>
/// <c>TxnDate</c> is the shop's local wall clock (<see cref="Core.LegacyDates"/>).
/// </remarks>
public sealed record BankTransferInput(
    long FromAccountId,
    long ToAccountId,
    decimal Amount,
    DateTime TxnDate,
    string? Category = "Online Transfer",
    string? Reference = null,
    string? Notes = null);
