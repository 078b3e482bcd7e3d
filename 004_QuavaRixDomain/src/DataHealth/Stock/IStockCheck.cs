using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Stock;

/// <summary>
/// One stock data-health check; Find gets the caller's session and lists the rows it found.
/// </summary>
public interface IStockCheck
{
    string Bug { get; }

    string Title { get; }

    string Explanation { get; }

    IReadOnlyList<StockFinding> Find(DbSession session);
}
