using System.Globalization;

using QuavaRix.Core;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// A 12-month bar chart, pre-shaped for the engine to paint.
/// </summary>
public sealed record MonthlyChart(
    string              Title,
    IReadOnlyList<string> Labels,
    IReadOnlyList<double> Values,
    double              MaxY,
    int?                HighlightIndex,
    IReadOnlyList<string> Tooltips)
{
    /// <summary>
    /// Order matches the month index, so January is slot 0 and December slot 11.
    /// </summary>
    public static readonly IReadOnlyList<string> MonthLabels =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// Builds a chart from per-month totals. <paramref name="rows"/> carries a
    /// two-digit <c>Month</c> column, as the SQL emitted it.
    /// </summary>
    public static MonthlyChart From(
        IReadOnlyList<MonthTotal> rows,
        int                        year,
        int?                       highlightMonth = null)
    {
        // Months with no row stay at zero, so the chart always has twelve bars.
        var totals = new double[12];
        foreach (var row in rows)
        {
            // A month column that fails to parse becomes 0 and is dropped by the range check
            // below; "03" parses as 3.
            var month = int.TryParse(row.Month, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            if (month is >= 1 and <= 12)
                totals[month - 1] = Dec.ToReal(row.Total);
        }

        // Twenty percent headroom above the tallest bar, with a floor of 100 so an empty or tiny
        // year still has an axis; a 500 peak gives 600.
        var max    = Math.Max(totals.Max() * 1.2, 100.0);
        var tips   = totals.Select((v, i) => MonthLabels[i] + "\n" + ReportText.Currency(v))
                           .ToList();
        return new MonthlyChart(
            Title:          $"Monthly Sales {year}",
            Labels:         MonthLabels,
            Values:         totals,
            MaxY:           max,
            HighlightIndex: highlightMonth is int m ? m - 1 : null,
            Tooltips:       tips);
    }

    /// <summary>The compact axis label the engine applies to <see cref="MaxY"/>.</summary>
    public static string AxisLabel(double value) => ReportText.ShortAmount(value);
}
