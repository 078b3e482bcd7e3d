using System;
using System.Collections.Generic;
using System.Globalization;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// A row of the batch list in the picker - the pack-size name on top, batch number,
/// expiry and stock on the second line, the way the ledger has always read.
///
/// Lots expire in the field, so an expired batch is greyed out with an EXPIRED tag rather
/// than hidden - hiding it left the shopkeeper looking at a bag that wasn't there. And an
/// expired batch takes no digit key: the quick pick only numbers the sellable ones.
/// </summary>
public sealed partial class PosBatchRow(ProductBatch batch, Product product, int index, bool expired) : ObservableObject
{
    public ProductBatch Batch { get; } = batch;

    /// <summary>0-based position in the list, for the 1-9 quick pick.</summary>
    public int Index { get; } = index;

    /// <summary>"1".."9" for the batches a digit can take, otherwise null.</summary>
    public string? Number => IsExpired || Index >= 9 ? null : (Index + 1).ToString(CultureInfo.InvariantCulture);

    public bool IsExpired { get; } = expired;

    /// <summary>The size pill on the left - the pack size when there is one, the base unit otherwise.</summary>
    public string Chip => string.IsNullOrWhiteSpace(Batch.PackSize) ? Batch.UnitType : Batch.PackSize!;

    /// <summary>Pack size (when there is one) and unit, dot-separated - the row's first line.</summary>
    public string Title =>
        string.IsNullOrWhiteSpace(Batch.PackSize) ? Batch.UnitType : Batch.PackSize + "  ·  " + Batch.UnitType;

    /// <summary>Batch number, expiry and stock, dot-separated; expiry left off when a batch has none.</summary>
    public string Details
    {
        get
        {
            var parts = new List<string> { "Batch: " + Batch.BatchNumber };
            // A batch with no expiry just has no Exp part, never an empty one.
            if (Batch.Expiry is { } expiry) parts.Add("Exp: " + Fmt.Date(expiry));
            // Stock is worded through the product's bag weight, so a batch row reads in the same
            // units as the till's stock limit.
            parts.Add("Stock: " + Domain.Stock.StockText.Stock(Batch.Quantity, Batch.UnitType, Batch.PackSize, product.BagWeightKg));
            return string.Join("  ·  ", parts);
        }
    }

    [ObservableProperty]
    private bool _isHighlighted;
}
