using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// One bill line in the Wholesale grid.
///
/// The Qty, Price and discount cells are bound to plain strings (<see cref="QtyText"/>,
/// <see cref="PriceText"/>, <see cref="DiscountText"/>). Typing only marks a cell dirty; the value
/// reaches the bill when the cell commits (<see cref="CommitQty"/>, <see cref="CommitPrice"/>,
/// <see cref="CommitDiscount"/>). Re-reading the line (<see cref="Load"/>) leaves a box alone while
/// it still holds uncommitted text.
///
/// The discount is read as an amount or a percentage according to <see cref="DiscountIsPercent"/>.
/// </summary>
public sealed partial class WholesaleLineViewModel : ObservableObject
{
    private readonly WholesaleBillingViewModel _owner;

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _discountIsPercent;
    [ObservableProperty] private string? _note;

    /// <summary>
    /// Set by typing and cleared at commit; while set, Load keeps the box's text instead of
    /// refreshing it.
    /// </summary>
    private bool _qtyDirty;
    private bool _priceDirty;
    private bool _discountDirty;
    /// <summary>
    /// True only while Load writes the boxes, so the change handlers can tell program writes from
    /// typing.
    /// </summary>
    private bool _writing;

    [ObservableProperty] private string _qtyText = string.Empty;
    [ObservableProperty] private string _priceText = string.Empty;
    [ObservableProperty] private string _discountText = string.Empty;

    internal WholesaleLineViewModel(WholesaleBillingViewModel owner, CartLine line)
    {
        _owner = owner;
        Line = line;
        Load(line);
    }

    /// <summary>The cart line this row shows.</summary>
    public CartLine Line { get; private set; }

    /// <summary>This row's key: product, batch and whether it is a loose line.</summary>
    public (long ProductId, long? BatchId, bool IsLoose) Key => KeyOf(Line);

    /// <summary>A line's key: product, batch and whether it is a loose line.</summary>
    public static (long ProductId, long? BatchId, bool IsLoose) KeyOf(CartLine line) => (line.ProductId, line.BatchId, line.IsLoose);

    public string Name => Line.Product.Name;
    public string SizeLabel => Line.SizeLabel;
    public bool HasSize => SizeLabel.Length > 0;
    public string Subline
    {
        get
        {
            var origin = Line.Product.Company ?? Line.Product.CategoryName ?? string.Empty;
            var unit = Line.IsLoose
                ? "Loose · " + Fmt.Qty(Line.LooseKgPerBag ?? 0m) + " Kg bag"
                : Line.UnitType;
            // With no company and no category the subline is just the unit, with no separator.
            return origin.Length == 0 ? unit : unit + "  ·  " + origin;
        }
    }
    public bool IsLoose => Line.IsLoose;
    public string QtyUnit => Line.IsLoose ? "Kg" : Line.UnitType;
    public string RateBadge => PosTill.RateBadge(Line);

    /// <summary>
    /// The badge's colour name.
    /// </summary>
    public string RateBadgeTone => RateBadge switch
    {
        "Trade Rate" => "info",      // blue
        "Credit Price" => "warning", // amber
        _ => "danger"
    };
    /// <summary>
    /// Blank when the discount is zero or less; the amount is shown per quantity unit, for example
    /// "−5/Kg" on a loose line.
    /// </summary>
    public string? DiscountBadge => Line.Discount > 0m ? "−" + Fmt.Money(Line.Discount) + "/" + QtyUnit : null;
    /// <summary>
    /// A line with zero available stock never counts as at max, so no max label shows for it.
    /// </summary>
    public bool AtMax => Line.AvailableStock > 0m && Line.Quantity >= Line.AvailableStock;

    /// <summary>
    /// Max label: loose lines are counted in bags, the rest through <see cref="StockText.Stock"/>.
    /// </summary>
    public string? MaxText => AtMax
        ? "Max stock available: " + (Line.IsLoose
            ? ParchoonMath.Label(Line.AvailableStock, Line.LooseKgPerBag, "bag")
            : StockText.Stock(Line.AvailableStock, Line.UnitType, Line.PackSize, Line.Product.BagWeightKg))
        : null;

    public string TotalText => Fmt.Money(Line.Total);

    /// <summary>Whether the rate and discount cells are editable — follows the bill's discount
    /// permission.</summary>
    public bool CanEditPrice => _owner.CanGiveDiscount;

    /// <summary>
    /// When editing is not allowed, the tooltip gives the reason instead of the key hint.
    /// </summary>
    public string PriceTooltip => CanEditPrice ? "Price per " + QtyUnit + " (F6)" : Domain.Access.Permissions.DenialReason(Domain.Access.AppAction.EditPrice);

    /// <summary>
    /// Re-reads the line into the editable text. A box is left alone while it has uncommitted text
    /// in it — re-writing the text would throw away the keystrokes being typed into it.
    /// </summary>
    internal void Load(CartLine line)
    {
        Line = line;

        // Text written here is not typing, so it must not mark the cells dirty.
        _writing = true;
        if (!_qtyDirty)
        {
            QtyText = PosTill.DisplayQty(line);
        }

        if (!_priceDirty)
        {
            PriceText = Num.Text(line.SalePrice);
        }

        // In percent mode the box is never refreshed from the line, because the line holds an
        // amount and writing it back would turn the typed percentage into a different number.
        if (!_discountDirty && !DiscountIsPercent)
        {
            DiscountText = line.Discount > 0m ? Num.Text(line.Discount) : string.Empty; // 0 = blank = none
        }
        _writing = false;

        // Every displayed value may have changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Commits everything this row has pending.</summary>
    public void CommitAll()
    {
        CommitQty();
        CommitPrice();
        CommitDiscount();
    }

    /// <summary>
    /// Commits a typed quantity.
    /// </summary>
    public void CommitQty()
    {
        if (!_qtyDirty)
        {
            return;
        }

        // Cleared before the work below, so the Load called on a rejected value can refresh the
        // box and a second commit does nothing.
        _qtyDirty = false;
        var text = QtyText.Trim();

        // Zero or less does not remove the line; the note points at the remove key and the box
        // shows the line's quantity again.
        var parsed = Num.Parse(text);
        // Text that fails to parse falls through to the owner, which decides what note to show for
        // it.
        if (parsed is not null && parsed.Value <= 0m)
        {
            Note = "Use Remove (Ctrl+Delete) to take a line off the bill.";
            // The dirty flag is already clear here, so this puts the line's current quantity back
            // in the box.
            Load(Line);
            return;
        }

        Note = _owner.TypeQuantity(this, text);
    }

    /// <summary>Commits the typed rate.</summary>
    public void CommitPrice()
    {
        if (!_priceDirty)
        {
            return;
        }

        _priceDirty = false;
        _owner.TypePrice(this, PriceText);
    }

    /// <summary>
    /// Commits the typed discount, read in whatever mode the cell is set to.
    /// </summary>
    public void CommitDiscount()
    {
        if (!_discountDirty)
        {
            return;
        }

        _discountDirty = false;
        _owner.TypeLineDiscount(this, DiscountText, DiscountIsPercent);
    }

    /// <summary>
    /// Flips the cell between amount off and percent off, and re-applies a discount typed into the
    /// box in the new mode.
    /// </summary>
    public void ToggleDiscountMode()
    {
        if (!CanEditPrice)
        {
            return;
        }

        DiscountIsPercent = !DiscountIsPercent;

        // A value typed into the box is committed again so the bill follows the new mode.
        if (_discountDirty)
        {
            _discountDirty = DiscountText.Trim().Length > 0;
            CommitDiscount();
        }
        // A box that only shows the line's own amount is re-read instead, so that amount is not
        // taken as a percentage: a percent box starts empty and commits nothing.
        else if (DiscountIsPercent)
        {
            _writing = true;
            DiscountText = string.Empty;
            _writing = false;
        }
        else
        {
            Load(Line);
        }
    }

    partial void OnQtyTextChanged(string value)
    {
        if (!_writing)
        {
            _qtyDirty = true;
        }
    }

    partial void OnPriceTextChanged(string value)
    {
        if (!_writing)
        {
            _priceDirty = true;
        }
    }

    partial void OnDiscountTextChanged(string value)
    {
        if (!_writing)
        {
            _discountDirty = true;
        }
    }
}
