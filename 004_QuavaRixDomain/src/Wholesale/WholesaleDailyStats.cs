/*
 * Immutable record of daily wholesale decimal totals plus a bill count.
 */
namespace QuavaRix.Domain.Wholesale;

public sealed record WholesaleDailyStats(
    decimal Total,
    decimal Collected,
    decimal Credit,
    long Bills,
    decimal Returned);
