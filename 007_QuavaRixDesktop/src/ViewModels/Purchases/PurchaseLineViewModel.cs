/*
 * Holds one editable purchase line: a product search with a capped suggestion list, text entry for
 * quantity, price, discount and two taxes, and the batch, expiry, unit and pack size fields. Each
 * figure setter stores the raw text, parses it into a decimal backing field, then calls Changed,
 * which re-raises the cost-derived properties and asks the owning form to recalculate. Cost-based
 * figures are rebuilt from ToFormLine on every read, so each text field and its decimal must stay
 * in step. Picking a product reloads price and unit from it and closes the suggestions, while
 * non-figure edits only call the form's Touched.
 */
using System.Collections.Generic;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// A purchase line at every tier — the search selector, the entry of qty /
/// price / adjustments, and the product's options popup. The figures are text
/// here because that is what the entry fields hold; they parse into the
/// domain's <see cref="PurchaseFormLine"/>.
/// </summary>
public sealed partial class PurchaseLineViewModel : ObservableObject
{
    /// <summary>
    /// Caps the suggestions taken from the form's search, so option indices run from 0 to 6.
    /// </summary>
    public const int MaxOptions = 7;

    /// <summary>
    /// The carton and box units quote a pack size beside the name ("ml",
    /// "Ltr", …).
    /// </summary>
    public static readonly IReadOnlyList<string> SizeUnits =
        new[] { "ml", "Ltr", "gm", "Kg", "oz", "mg" };

    /// <summary>
    /// The owning form, which this line calls for Remove, Recalculate, Search and Touched.
    /// </summary>
    private readonly PurchaseFormViewModel _form;
    /// <summary>
    /// Parsed values behind the text fields below, starting at quantity 1 and zero for the rest to
    /// match the initial texts.
    /// </summary>
    private decimal _qty = 1;
    private decimal _price;
    private decimal _discount;
    private decimal _saleTax;
    private decimal _incomeTax;
    private string _qtyText = "1";
    private string _priceText = "0";
    private string _discountText = "0";
    private string _saleTaxText = "0";
    private string _incomeTaxText = "0";
    /// <summary>
    /// Index of the highlighted suggestion, where -1 means none is highlighted.
    /// </summary>
    private int _highlight = -1;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProduct), nameof(StockText), nameof(Units))]
    private Product? _product;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<ProductOption> _options = System.Array.Empty<ProductOption>();

    [ObservableProperty]
    private bool _optionsOpen;

    [ObservableProperty]
    private string _batchText = string.Empty;

    [ObservableProperty]
    private DateTime? _expiryDate;

    /// <summary>
    /// Units is rebuilt from this value, so a unit missing from the reference list still appears in
    /// the choices.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Units))]
    private string _unitType = "Nos";

    [ObservableProperty]
    private string _sizeAmountText = string.Empty;

    [ObservableProperty]
    private string _sizeUnit = "ml";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DiscountUnit))]
    private bool _discountIsPercent;

    /// <summary>
    /// The two taxes start as percentages, while the discount starts as a rupee amount.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaleTaxUnit))]
    private bool _saleTaxIsPercent = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IncomeTaxUnit))]
    private bool _incomeTaxIsPercent = true;

    public PurchaseLineViewModel(PurchaseFormViewModel form)
    {
        _form = form;
    }

    public bool HasProduct => Product is not null;

    public string? StockText =>
        Product is { } p
            ? "Stock: " + QuavaRix.Domain.Stock.StockText.Stock(p.Quantity, p.UnitType, p.PackSize)
            : null;

    /// <summary>
    /// The line's own unit first, then the shipment vocabulary — a product
    /// sold by another unit keeps re-authoring as it was saved.
    /// </summary>
    public IReadOnlyList<string> Units =>
        CatalogReference.UnitTypes.Contains(UnitType)
            ? CatalogReference.UnitTypes
            : new List<string>(CatalogReference.UnitTypes) { UnitType };

    #region Text fields — the parsing results bind through the domain model

    public string QtyText
    {
        get => _qtyText;
        set => SetFigure(ref _qtyText, value, v => _qty = v);
    }

    public string PriceText
    {
        get => _priceText;
        set => SetFigure(ref _priceText, value, v => _price = v);
    }

    public string DiscountText
    {
        get => _discountText;
        set => SetFigure(ref _discountText, value, v => _discount = v);
    }

    public string SaleTaxText
    {
        get => _saleTaxText;
        set => SetFigure(ref _saleTaxText, value, v => _saleTax = v);
    }

    public string IncomeTaxText
    {
        get => _incomeTaxText;
        set => SetFigure(ref _incomeTaxText, value, v => _incomeTax = v);
    }

    #endregion

    public string DiscountUnit => DiscountIsPercent ? "%" : "Rs";

    public string SaleTaxUnit => SaleTaxIsPercent ? "%" : "Rs";

    public string IncomeTaxUnit => IncomeTaxIsPercent ? "%" : "Rs";

    /// <summary>
    /// The carton / box size, when one is given ("1 Ltr"); null otherwise — a
    /// unit UOM needs no size to be right.
    /// </summary>
    public string? PackSize =>
        DartText.IsBlank(SizeAmountText)
            ? null
            : $"{DartText.Trim(SizeAmountText)} {SizeUnit}";

    /// <summary>
    /// Builds a fresh form line on every read, so RowTotalText, HasAdjustments and LandedText each
    /// recompute the cost from the current fields.
    /// </summary>
    public QuavaRix.Domain.Purchases.LineCost Cost => ToFormLine().Cost;

    /// <summary>
    /// The net total — what the supplier billed for this line.
    /// </summary>
    public string RowTotalText => Rs.Whole(Cost.EffectiveLineTotal);

    /// <summary>
    /// The stack under the figure when an adjustment is in use — the
    /// compensated price strikes over.
    /// </summary>
    public bool HasAdjustments => Cost.HasAdjustments;

    /// <summary>
    /// Shows the unadjusted line cost from the parsed fields, for example quantity 2 at price 50
    /// gives "orig: " followed by Rs.Tight(100).
    /// </summary>
    public string? OriginalText =>
        HasAdjustments && _price > 0
            ? "orig: " + Rs.Tight(_qty * _price)
            : null;

    public string? LandedText =>
        HasAdjustments && _price > 0
            ? $"Eff: {Fmt.CurrencySymbol}{DartText.ToStringAsFixed(Cost.EffectivePricePerUnit, 2)}/unit  ·  Line {Rs.Tight(Cost.EffectiveLineTotal)}"
            : null;

    /// <summary>Something has been picked or typed on this line.</summary>
    public bool IsTouched => HasProduct || !DartText.IsBlank(SearchText);

    /// <summary>
    /// The expiry's time of day is dropped by DateOnly.FromDateTime, and an empty search field
    /// still travels in SearchText when no product is picked.
    /// </summary>
    public PurchaseFormLine ToFormLine() => new(
        ProductId: Product?.Id,
        ProductName: Product?.Name,
        SearchText: SearchText,
        BatchNumber: BatchText,
        ExpiryDate: ExpiryDate is { } d ? DateOnly.FromDateTime(d) : null,
        Quantity: _qty,
        UnitType: UnitType,
        PackSize: PackSize,
        Price: _price,
        Discount: _discount,
        DiscountIsPercent: DiscountIsPercent,
        SaleTax: _saleTax,
        SaleTaxIsPercent: SaleTaxIsPercent,
        IncomeTax: _incomeTax,
        IncomeTaxIsPercent: IncomeTaxIsPercent);

    /// <summary>
    /// Discount and tax entries are kept, and the quantity is replaced only when one is passed in.
    /// </summary>
    public void Pick(Product product, decimal? quantity = null)
    {
        Product = product;
        // Everything reloads from the product — the price entered for a
        // previous (or no) product is not the last-bought price here.
        _price = product.PurchasePrice;
        // Writes the text directly rather than through PriceText, so the value is not parsed back
        // and Changed runs once, at the end.
        SetField(ref _priceText, PurchaseFormRules.PriceText(product.PurchasePrice), nameof(PriceText));
        UnitType = product.UnitType;
        if (quantity is { } q)
        {
            _qty = q;
            SetField(ref _qtyText, PurchaseFormRules.PrefillQuantityText(q), nameof(QtyText));
        }

        // Closes and empties the list, and because Product is now set, later search edits will not
        // refill it.
        OptionsOpen = false;
        Options = System.Array.Empty<ProductOption>();
        Changed();
    }

    [RelayCommand]
    private void ChangeProduct()
    {
        // Clearing the product first lets the following SearchText reset reach the search branch
        // instead of returning early, though no change fires if the text was already empty.
        Product = null;
        SearchText = string.Empty;
        Changed();
    }

    [RelayCommand]
    private void PickOption(ProductOption? option)
    {
        if (option is not null)
        {
            Pick(option.Product);
        }
    }

    [RelayCommand]
    private void Remove()
    {
        _form.Remove(this);
    }

    [RelayCommand]
    private void ToggleDiscount()
    {
        // Resetting to 0 stops an amount being reread in the new unit, so 10 percent does not
        // become Rs 10.
        DiscountIsPercent = !DiscountIsPercent;
        DiscountText = "0";
    }

    [RelayCommand]
    private void ToggleSaleTax()
    {
        SaleTaxIsPercent = !SaleTaxIsPercent;
        SaleTaxText = "0";
    }

    [RelayCommand]
    private void ToggleIncomeTax()
    {
        IncomeTaxIsPercent = !IncomeTaxIsPercent;
        IncomeTaxText = "0";
    }

    /// <summary>
    /// The arrows, Enter, and Esc work the open suggestion list —
    /// type-ahead-and-select through the keyboard.
    /// </summary>
    public bool HandleSearchKey(System.Windows.Input.Key key)
    {
        // Returning false leaves the key to the caller when no list is showing.
        if (!OptionsOpen || Options.Count == 0)
        {
            return false;
        }

        switch (key)
        {
            case System.Windows.Input.Key.Down:
            case System.Windows.Input.Key.Up:
                // The first Down from -1 lands on 0, and Up from -1 clamps to 0; with three
                // options and index 2, Down clamps 3 back to 2.
                Highlight(_highlight < 0 && key == System.Windows.Input.Key.Down
                    ? 0
                    : System.Math.Clamp(_highlight + (key == System.Windows.Input.Key.Down ? 1 : -1), 0, Options.Count - 1));
                return true;
            case System.Windows.Input.Key.Enter:
                // With nothing highlighted, Max(0, -1) picks the first suggestion.
                Pick(Options[System.Math.Max(0, _highlight)].Product);
                return true;
            case System.Windows.Input.Key.Escape:
                OptionsOpen = false;
                return true;
            default:
                return false;
        }
    }

    private void Highlight(int index)
    {
        _highlight = index;
        foreach (var option in Options)
        {
            // Matches on the Index stored when the list was built, which is the option's position
            // in Options.
            option.IsHighlighted = option.Index == index;
        }
    }

    private void SetFigure(ref string field, string? value, System.Action<decimal> apply, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // SetProperty returns false for an unchanged text, which skips the parse and
        // recalculation; a null is stored as empty, but the original value goes to ParseAmount.
        if (SetProperty(ref field, value ?? string.Empty, name))
        {
            apply(PurchaseFormRules.ParseAmount(value));
            Changed();
        }
    }

    /// <summary>
    /// Assigns and notifies with no equality check, and unlike SetFigure it neither parses nor
    /// triggers Changed.
    /// </summary>
    private void SetField(ref string field, string value, string name)
    {
        field = value;
        OnPropertyChanged(name);
    }

    /// <summary>
    /// Raises only the properties that depend on Cost or the parsed figures, then has the form
    /// recalculate its totals.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(RowTotalText));
        OnPropertyChanged(nameof(HasAdjustments));
        OnPropertyChanged(nameof(OriginalText));
        OnPropertyChanged(nameof(LandedText));
        _form.Recalculate();
    }

    partial void OnSearchTextChanged(string value)
    {
        if (Product is not null)
        {
            // While a product is held, typing neither searches nor opens suggestions.
            return; // the suggestions stay with the product until it's left
        }

        Options = _form.Search(value).Take(MaxOptions).Select((p, i) => new ProductOption(p, i)).ToList();
        OptionsOpen = Options.Count > 0;
        // The new list restarts numbering at 0, so any old highlight would point at the wrong
        // option.
        _highlight = -1;
        _form.Touched();
    }

    /// <summary>
    /// Batch, expiry, unit and size edits do not change the cost figures, so they only mark the
    /// form touched.
    /// </summary>
    partial void OnBatchTextChanged(string value) => _form.Touched();

    partial void OnExpiryDateChanged(DateTime? value) => _form.Touched();

    partial void OnUnitTypeChanged(string value) => _form.Touched();

    partial void OnSizeAmountTextChanged(string value) => _form.Touched();

    /// <summary>
    /// A unit toggle recalculates at once, and the toggle command's reset to 0 can trigger a second
    /// Changed through the text setter.
    /// </summary>
    partial void OnDiscountIsPercentChanged(bool value) => Changed();

    partial void OnSaleTaxIsPercentChanged(bool value) => Changed();

    partial void OnIncomeTaxIsPercentChanged(bool value) => Changed();
}
