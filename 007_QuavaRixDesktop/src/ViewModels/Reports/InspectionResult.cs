using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Reports;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>One row of the search list: the product, its search row, and whether it is highlighted.</summary>
public sealed record InspectionResult(Product Product, InspectionSearchRow Row, bool IsHighlighted);
