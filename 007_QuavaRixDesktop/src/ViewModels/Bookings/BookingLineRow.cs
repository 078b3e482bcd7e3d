using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Bookings;

/// <summary>One product chip on the booking form, with its quantity and rate as the cashier is taking it.
/// The rate is editable and opens at the product's default rate.</summary>
public sealed partial class BookingLineRow : ObservableObject
{
    private readonly Action _changed;

    public BookingLineRow(Product product, string symbol, Action changed)
    {
        Product = product;
        Symbol = symbol;
        // The rate opens filled from the product, while the quantity opens empty and waits for the
        // cashier.
        _rateText = BookingFormRules.DefaultRateText(product);
        _changed = changed;
    }

    public Product Product { get; }
    public string Symbol { get; }

    /// <summary>The booked unit rate, exactly as the cashier typed it.</summary>
    [ObservableProperty] private string _rateText;

    /// <summary>The quantity, exactly as the cashier typed it.</summary>
    [ObservableProperty] private string _quantityText = string.Empty;

    /// <summary>What the form sends for this line.</summary>
    public BookingDialogLine Line => new(Product, QuantityText, RateText);

    /// <summary>The line's cash value as money.</summary>
    public string ValueText => Fmt.Money(Line.Total, Symbol);

    /// <summary>
    /// The line total is computed on read, so every edit must announce ValueText itself; the owner
    /// callback then lets the form recompute whatever sums over all lines.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(ValueText));
        _changed();
    }

    /// <summary>
    /// Both text fields run through the same notification, so editing either one refreshes the
    /// value and informs the form.
    /// </summary>
    partial void OnQuantityTextChanged(string value) => Changed();
    partial void OnRateTextChanged(string value) => Changed();
}
