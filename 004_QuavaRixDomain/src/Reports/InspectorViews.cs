/*
 * Holds display records for the inspector screens, where a company row's subtitle prefers its
 * stored units tally over the formatted quantity.
 */
using QuavaRix.Core;

namespace QuavaRix.Domain.Reports;

public sealed record CompanyStock(string Name, int Batches, decimal Quantity)
{
    public string? Units { get; init; }

    public string Subtitle =>
        $"{Batches} {(Batches == 1 ? "batch" : "batches")}  ·  {Units ?? LegacyFormatters.Qty(Quantity) + " units"}";
}

public sealed record InspectionBatchRow(
    long BatchId, string Status, string Batch, string Expiry, string Stock, string Cost);
