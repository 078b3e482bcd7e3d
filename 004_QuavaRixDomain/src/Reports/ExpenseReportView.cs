using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Domain.Expenses;

namespace QuavaRix.Domain.Reports;

/// <summary>One expense-category bar for the report chart.</summary>
public sealed record ExpenseBar(string Category, decimal Amount, string AmountText, double Share);

/// <summary>What the expense report shows — cards and a bar per category.</summary>
public sealed record ExpenseReportView(
    string? EmptyText,
    IReadOnlyList<ReportCard> Cards,
    IReadOnlyList<ExpenseBar> Bars)
{
    /// <summary>The report for the given category totals — an empty text when there are none.</summary>
    public static ExpenseReportView For(IReadOnlyList<CategoryTotal> rows)
    {
        // A null list throws here, while an empty list gets the empty text with no cards or bars.
        ArgumentNullException.ThrowIfNull(rows);
        if (rows.Count == 0)
        {
            return new ExpenseReportView(
                "No expense data",
                Array.Empty<ReportCard>(),
                Array.Empty<ExpenseBar>());
        }

        // The total is summed as double so each bar's share is a plain ratio; three categories of
        // 100, 300 and 600 give shares 0.1, 0.3 and 0.6.
        var total = rows.Aggregate(0d, (s, e) => s + e.Total.ToReal());
        return new ExpenseReportView(
            null,
            [
                new ReportCard("Total Expenses", ReportText.Currency(total), "danger"),
                new ReportCard("Categories", rows.Count.ToString(CultureInfo.InvariantCulture), "info"),
            ],
            rows
                .Select(e =>
                {
                    // The bar keeps the exact decimal in Amount and uses the double only for the
                    // text and the share.
                    var amount = e.Total.ToReal();
                    // When every category totals zero or less, the share is 0 rather than a
                    // division by zero.
                    return new ExpenseBar(
                        e.Category,
                        e.Total,
                        ReportText.Currency(amount),
                        total > 0 ? amount / total : 0);
                })
                .ToList());
    }
}
