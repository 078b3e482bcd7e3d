using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// Which stock record to take the next pack from, for a product kept in more
/// than one.
///
/// Unexpired records are always on view; expired ones only behind a switch that
/// speaks about the record and not about selling it, because an expired record
/// can still hold quantity. The cursor lands on the first row, and an unexpired
/// row can always be picked by hand.
/// </summary>
public sealed partial class BatchPickerDialog : PosDialog<ProductBatch>
{
    private int _highlight;

    public BatchPickerDialog(Product product, IReadOnlyList<ProductBatch> inStock, IReadOnlyList<ProductBatch> expired)
    {
        Product = product;
        // Each list numbers its rows from 0, so an expired row can share an Index with an in-stock
        // row; the highlight only walks Rows.
        Rows = inStock.Select((b, i) => new PosBatchRow(b, product, i, expired: false)).ToList();
        ExpiredRows = expired.Select((b, i) => new PosBatchRow(b, product, i, expired: true)).ToList();
        // The cursor starts on the first in-stock row even when expired rows are shown.
        Highlight(0);
    }

    public Product Product { get; }
    public override string Title => Product.Name;
    public override string Subtitle => "Select size / variant";
    public override string Icon => "package-open";
    public override double Width => 460;

    /// <summary>Records in date, in quantity, in condition.</summary>
    public IReadOnlyList<PosBatchRow> Rows { get; }

    /// <summary>Held back by default; shown by the switch.</summary>
    public IReadOnlyList<PosBatchRow> ExpiredRows { get; }

    public bool HasExpired => ExpiredRows.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpiredToggleLabel))]
    public partial bool ShowExpired { get; set; }

    /// <summary>Counts the expired records, because the switch must say so.</summary>
    public string ExpiredToggleLabel => ShowExpired
        ? "Hide expired batches"
        : $"Show expired batches ({ExpiredRows.Count})";

    public string Hint => "↑ ↓ to move  ·  Enter or 1–9 to pick  ·  Esc to close";

    [RelayCommand]
    private void ToggleExpired() => ShowExpired = !ShowExpired;

    [RelayCommand]
    public void Pick(PosBatchRow row)
    {
        // Expired rows can be shown and clicked, but picking one does nothing, so the dialog never
        // returns an expired record.
        if (row is null || row.IsExpired)
        {
            return;
        }

        Complete(row.Batch);
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (modifiers != ModifierKeys.None)
        {
            return false;
        }
        if (key is Key.Up or Key.Down)
        {
            // Navigation counts only in-stock rows, so expired rows are never highlighted by keys.
            Highlight(Move(_highlight, Rows.Count, key));
            return true;
        }
        if (key == Key.Enter && _highlight >= 0 && _highlight < Rows.Count)
        {
            Pick(Rows[_highlight]);
            return true;
        }
        if (Digit(key) is { } digit && digit < Rows.Count)
        {
            Pick(Rows[digit]);
            return true;
        }

        return false;
    }

    private void Highlight(int index)
    {
        _highlight = index;
        foreach (var row in Rows)
        {
            row.IsHighlighted = row.Index == index;
        }
    }
}
