using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.OpenReturns;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>A row of the product picker.</summary>
public sealed record OpenReturnProductRow(Product Product)
{
    public string Name    => Product.Name;
    /// <summary>
    /// Blank company or unit is dropped so no empty segment or doubled separator appears.
    /// </summary>
    public string Details => string.Join(" · ",
        new[] { Product.Company, Product.UnitType, "sale price " + Fmt.Money(Product.SalePrice) }
            .Where(p => !string.IsNullOrWhiteSpace(p)));
}

public sealed record OpenReturnBatchChoice(long? Id, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// One line of an Open Return. RateText/QtyText are the raw text as typed, and
/// Rate/Quantity are their parsed values.
///
/// The rate comes with an explanation attached (DefaultRate), and the moment you
/// type a different number the explanation stops being true, so the rate edit
/// and the explanation are tracked together. Reprice rewrites the default while
/// the row is open without counting as an edit.
/// </summary>
public sealed partial class OpenReturnLineRow : ObservableObject
{
    private readonly OpenReturnDialog _owner;

    internal OpenReturnLineRow(OpenReturnDialog owner, ReturnProduct product)
    {
        _owner = owner;
        Product = product.Product;
        _defaultRate = product.Rate;
        _rateText = Num.Text(product.Rate.Rate);

        var batches = product.Batches.Select(b => new OpenReturnBatchChoice(b.Id, b.Label)).ToList();
        // With no default batch, a "new return batch" choice is put first and preselected;
        // otherwise the default must be among Batches or First throws.
        if (product.DefaultBatch is null)
            batches.Insert(0, new OpenReturnBatchChoice(null, "New return batch (RET-…)"));
        Batches = batches;
        _batch = product.DefaultBatch is null ? batches[0]
            : batches.First(c => c.Id == product.DefaultBatch.Id);
    }

    public Product Product { get; }
    public string  Name    => Product.Name;
    public string  Unit    => Product.UnitType;
    public IReadOnlyList<OpenReturnBatchChoice> Batches { get; }

    public bool RateEdited { get; private set; }

    /// <summary>
    /// Unparsable or empty text counts as zero, so the total shows 0 instead of failing.
    /// </summary>
    public decimal Quantity => Num.Parse(QtyText) ?? 0;
    public decimal Rate     => Num.Parse(RateText) ?? 0;

    public OpenReturnLineDraft ToDraft() => new(Product.Id, Quantity, Rate, Batch.Id)
    {
        ProductName = Product.Name,
    };

    public string TotalText => Fmt.Money(ToDraft().Total);

    public string RateSourceText => RateEdited
        ? $"Typed · default {Fmt.Money(DefaultRate.Rate)} ({DefaultRate.Text})"
        : DefaultRate.Text;

    public bool FromLastSale => !RateEdited && DefaultRate.Source == RateSource.LastSale;

    /// <summary>Set the default — the row opening or the title date changing —
    /// without counting as the operator editing anything.</summary>
    internal void Reprice(DefaultRate rate)
    {
        DefaultRate = rate;
        // A typed rate survives repricing; only the explanation text changes to show the new
        // default beside it.
        if (!RateEdited)
        {
            // Guards the RateText write so the change handler skips edit detection; without it a
            // repriced default would be compared against itself and clear or set RateEdited
            // wrongly.
            _writingRate = true;
            RateText = Num.Text(rate.Rate);
            _writingRate = false;
        }
        // RateText may not change when the rate is edited, so these notifications are raised here
        // rather than left to the change handler.
        OnPropertyChanged(nameof(RateSourceText));
        OnPropertyChanged(nameof(FromLastSale));
        OnPropertyChanged(nameof(TotalText));
    }

    private bool _writingRate;

    private void Changed()
    {
        OnPropertyChanged(nameof(TotalText));
        _owner.Recalculate();
    }

    [ObservableProperty] private string _qtyText = "1";

    [ObservableProperty] private string _rateText;

    [ObservableProperty] private OpenReturnBatchChoice _batch;

    [ObservableProperty] private DefaultRate _defaultRate;

    partial void OnQtyTextChanged(string value) => Changed();

    partial void OnRateTextChanged(string value)
    {
        if (!_writingRate)
        {
            // Comparing parsed values means retyping the default in another format (e.g. "12.50"
            // for 12.5) is not an edit, and clearing the box (null) always counts as one.
            RateEdited = Num.Parse(value) != DefaultRate.Rate;
            OnPropertyChanged(nameof(RateSourceText));
            OnPropertyChanged(nameof(FromLastSale));
        }
        Changed();
    }

    /// <summary>
    /// A batch change leaves the line total alone, so only the owner is recalculated.
    /// </summary>
    partial void OnBatchChanged(OpenReturnBatchChoice value) => _owner.Recalculate();
}
