namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// A register tab (UI switcher values - the four tab names are build 7's,
/// verbatim <c>DayBook.aspx.cs:1094</c>, because these labels are the
/// contract with the operator's memory).
/// </summary>
public enum RegisterTab { CreditSales, Received, PaidOut, Settlements }

/// <summary>
/// A register transaction's period selector (UI switcher values - the values
/// are build 7's own <c>DayBookTransactionPeriod</c>, ADR-0054).
/// </summary>
public enum TransactionPeriod { Today, Yesterday, ThisWeek, ThisMonth, ThisYear, All }
