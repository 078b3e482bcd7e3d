/*
 * Immutable decimal totals for one day's book, split by cash versus banked channel, compared by
 * value as a record.
 */
namespace QuavaRix.Domain.DayBook;

/// <summary>
/// Shop payment totals default to 0m, so callers may omit them.
/// </summary>
public sealed record DayBookTotals(decimal CashSales, decimal BankedSales, decimal AdvanceSales, decimal CreditSales, decimal CashRecovery, decimal BankedRecovery, decimal CashExpenses, decimal CashPurchases, decimal CashSupplierPayments, decimal BankedPurchases, decimal BankedSupplierPayments, decimal CashLoans, decimal BankedLoans, decimal CashShopPayments = 0m, decimal BankedShopPayments = 0m);
