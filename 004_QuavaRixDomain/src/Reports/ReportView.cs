using System;
using System.Collections.Generic;
using System.Globalization;

using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Reports;

/// <summary>One metric card on the Sales Report.</summary>
/// <remarks><c>Tone</c> is a style name: success, primary, warning or info.</remarks>
public sealed record ReportCard(string Title, string Value, string Tone);

/// <summary>The Sales Report: metric cards and the monthly chart.</summary>
public sealed record SalesReportView(IReadOnlyList<ReportCard> Cards, MonthlyChart Chart)
{
    /// <summary>
    /// The year is passed separately because the chart's year need not come from the period stats.
    /// </summary>
    public static SalesReportView For(DailySaleStats period, IReadOnlyList<MonthTotal> monthly, int year)
    {
        // Monthly is not null-checked here and goes straight to MonthlyChart.From.
        ArgumentNullException.ThrowIfNull(period);
        // Card order is fixed: total, cash, credit/partial, then invoice count formatted with
        // invariant culture so digits never take a local format.
        return new SalesReportView(
            Cards:
            [
                new ReportCard("Total Sales", ReportText.Currency(period.TotalSales), "success"),
                new ReportCard("Cash Sales", ReportText.Currency(period.CashSales), "primary"),
                new ReportCard("Credit / Partial", ReportText.Currency(period.CreditSales), "warning"),
                new ReportCard("Invoices", period.TotalInvoices.ToString(CultureInfo.InvariantCulture), "info"),
            ],
            Chart: MonthlyChart.From(monthly, year));
    }
}

#if SECOND_COPY // second copy of ExpenseBar, built from Reports/ExpenseReportView.cs
/// <summary>One bar of the Expense Report.</summary>
public sealed record ExpenseBar(string Category, decimal Amount, string AmountText, double Progress);
#endif
