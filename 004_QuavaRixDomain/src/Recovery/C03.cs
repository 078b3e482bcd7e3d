using System.Collections.Generic;
using QuavaRix.Core;
using QuavaRix.Domain.Banking;

namespace QuavaRix.Domain.Recovery {

  /// <summary>Money lent to a customer.</summary>
  public sealed record LoanRequest(
      long CustomerId,
      decimal Amount,
      string Description,
      long UserId,
      string PaymentMode = "Cash",
      long? AccountId = null,
      System.DateTime? LentOn = null
  );

  /// <summary>The shop writes off what a customer will never pay.</summary>
  public sealed record WriteOffRequest(
      long CustomerId, decimal Amount, long UserId, string? Reason = null,
      System.DateTime? On = null);

  /// <summary>One sale's share of a customer-wide payment.</summary>
  public sealed record SaleAllocation(
      long SaleId, decimal Applied, decimal BalanceBefore,
      decimal BalanceAfter, decimal PaidBefore, decimal PaidAfter);

  /// <summary>What a recovery movement did.</summary>
  public sealed record RecoveryRecorded(
      long CustomerId,
      decimal Amount,
      decimal BalanceBefore,
      decimal BalanceAfter,
      string PaymentMode,
      string Description,
      long LedgerId,
      string LedgerUuid,
      IReadOnlyList<SaleAllocation> Allocations,
      PromiseCredit Promise,
      BankPosting Posting)
  {
    /// <summary>The portion paid beyond the prior debt, kept as an advance credit.</summary>
    public decimal AdvanceCredit => System.Math.Max(0m, Amount - System.Math.Max(0m, BalanceBefore));
  }
}
