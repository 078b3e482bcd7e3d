namespace QuavaRix.Domain.Reports;

/// <summary>
/// A customer with money owing and their balance. A negative balance is a credit balance.
/// </summary>
/// <param name="Id">The customer's row id.</param>
public sealed record PendingCustomerRow(long Id, string Name, string Village, decimal Balance);
