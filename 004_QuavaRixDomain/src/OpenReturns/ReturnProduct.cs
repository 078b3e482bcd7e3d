using System.Collections.Generic;
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.OpenReturns;

/// <summary>
/// What a product contributes to an open return's screen: the product itself, its default rate
/// (<see cref="OpenReturnRepository.DefaultRateFor"/>) and its batches (<see cref="OpenReturnRepository.Batches"/>).
/// </summary>
/// <param name="Product">The catalogue row itself.</param>
/// <param name="Rate">The default rate for returning this product.</param>
/// <param name="Batches">The product's selectable batches.</param>
public sealed record ReturnProduct(Product Product, DefaultRate Rate, IReadOnlyList<ReturnBatch> Batches)
{
    /// <summary>
    /// The batch the page opens selected, as <see cref="OpenReturnRepository.DefaultBatch"/> picks it from
    /// <see cref="Batches"/>.
    /// </summary>
    public ReturnBatch? DefaultBatch => OpenReturnRepository.DefaultBatch(Batches);
}
