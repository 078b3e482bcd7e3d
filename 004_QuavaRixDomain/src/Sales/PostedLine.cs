using QuavaRix.Data;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Sales;

/// <summary>One committed line: the row id, its sync identity, and the proof.</summary>
public sealed record PostedLine(
    long ItemId,
    string? ItemUuid,
    SaleLineDraft Line,
    Deduction Taken,
    RecordedMovement Movement);
