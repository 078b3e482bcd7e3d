namespace QuavaRix.Domain.DataHealth.Stock;

using QuavaRix.Data;

/// <summary>
/// One line of a stock report: a purchase or adjustment worth a manager's
/// eyes, with enough colour to find it.
/// </summary>
public sealed record StockFinding(string Table, long Id, string Label, string Detail);

/// <summary>
/// The outcome of one <see cref="IStockCheck"/>.
/// </summary>
public sealed record StockCheckResult(
    string Bug,
    string Title,
    string Explanation,
    IReadOnlyList<StockFinding> Findings)
{
    /// <summary>
    /// Count and Clean both come straight from Findings, so a result with an empty list is always
    /// Clean.
    /// </summary>
    public int Count => Findings.Count;

    public bool Clean => Findings.Count == 0;
}
