namespace QuavaRix.Domain.Reports;

/// <summary>One month in the trend-chart data.</summary>
public sealed record MonthTotal(string Month, decimal Total);
