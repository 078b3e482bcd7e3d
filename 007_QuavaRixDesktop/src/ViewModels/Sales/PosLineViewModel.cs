using System;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// One row of the bill, shaped for the cart grid. The grid binds to the three text
/// boxes directly - quantity, price and line discount are all edited in place, the way
/// the till at the shop works, rather than through modal editors.
///
/// Partial commits rather than write-per-keystroke: typing "2 5" against a booked rate of
/// 2000 means 25 for a microsecond between a 2 and a 5. A line discount in percent is worse
/// still - it turns into something completely different the moment "10%" becomes "10". So
/// the text is parsed when focus leaves the cell (or Enter is pressed) and re-read off the
/// cart afterwards, which is also the only place the rounded figure exists. The badges
/// therefore describe committed state and follow on the next commit.
/// </summary>
public sealed partial class PosLineViewModel : ObservableObject
{
    private readonly PosViewModel _owner;

    /// <summary>True when this row is the one bill-side operations (batch pick, remove) act on.</summary>
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _qtyText = string.Empty;
    [ObservableProperty]
    private string _priceText = string.Empty;
    [ObservableProperty]
    private string _discountText = string.Empty;

    /// <summary>
    /// A flat amount per unit, or a share of the cost price. Local to this row - the bill
    /// mode has no such mode - and swapped with ^D, which converts what is typed.
    /// </summary>
    [ObservableProperty]
    private bool _discountIsPercent;

    /// <summary>
    /// A reason the last edit did not take - "Max stock available: 40 bag" and the like -
    /// shown under the quantity, where the cashier's eyes already are. Cleared by the next
    /// successful edit and by reading a different line off the cart.
    /// </summary>
    [ObservableProperty]
    private string? _note;

    /// <summary>
    /// Each flag marks a box typed into since it was last read off the cart; Load skips a dirty box
    /// so it keeps the cashier's text, and a commit clears its own flag before acting.
    /// </summary>
    private bool _qtyDirty;
    private bool _priceDirty;
    private bool _discountDirty;

    /// <summary>
    /// True while <see cref="Load"/> writes back - setting a text runs its partial method.
    /// </summary>
    private bool _writing;

    internal PosLineViewModel(PosViewModel owner, CartLine line)
    {
        _owner = owner;
        Line = line;
        Load(line);
    }

    /// <summary>The cart line this row mirrors.</summary>
    public CartLine Line { get; private set; }

    /// <summary>Stable through re-reads, so SelectedIndex survives a re-sort of the bill.</summary>
    public (long ProductId, long? BatchId, bool IsLoose) Key => KeyOf(Line);

    public static (long, long?, bool) KeyOf(CartLine line) => (line.ProductId, line.BatchId, line.IsLoose);

    public string Name => Line.Product.Name;

    public string SizeLabel => Line.SizeLabel;

    public bool HasSize => SizeLabel.Length > 0;

    /// <summary>
    /// Company / category and the unit, dot-separated - the value line under the name
    /// on the shop's own screen.
    /// </summary>
    public string Subline
    {
        get
        {
            var where = Line.Product.Company ?? Line.Product.CategoryName ?? string.Empty;
            var unit = Line.IsLoose
                ? "Loose · " + Fmt.Qty(Line.LooseKgPerBag ?? 0) + " Kg bag"
                : Line.UnitType;
            return where.Length > 0 ? unit + "  ·  " + where : unit;
        }
    }

    /// <summary>"Batch LUVLO-24" when the line is off a named batch, otherwise null.</summary>
    public string? BatchText =>
        string.IsNullOrWhiteSpace(Line.BatchNumber) || Line.BatchNumber == "DEFAULT"
            ? null
            : "Batch " + Line.BatchNumber;

    public bool IsLoose => Line.IsLoose;

    /// <summary>
    /// What the quantity column counts in. The number is the whole interface - there is no
    /// unit switcher here - so the head says what it is counting in, where once both the
    /// bag size and the kilograms rode the name rail under it.
    /// </summary>
    public string QtyUnit => Line.IsLoose ? "Kg" : Line.UnitType;

    /// <summary>"Booked Rate", or the considered one it traded off. Read once at the grid's eye level.</summary>
    public string RateBadge => Domain.Sales.PosTill.RateBadge(Line, _owner.Till.Cart.State.BookingRates);

    public string RateBadgeTone => RateBadge switch
    {
        "Booked Rate" => "success",
        "Trade Rate" => "info",
        "Credit Price" => "warning",
        _ => "danger",
    };

    /// <summary>What this line's discount is worth per unit, or null when there is none.</summary>
    public string? DiscountBadge =>
        Line.Discount > 0 ? "−" + Fmt.Money(Line.Discount) + "/" + QtyUnit : null;

    /// <summary>
    /// A stock of zero or less never shows the limit, so a line with no stock figure is not
    /// reported as at its maximum.
    /// </summary>
    public bool AtMax => Line.AvailableStock > 0 && Line.Quantity >= Line.AvailableStock;

    /// <summary>"Max stock available: 40 bag" - stock on the buyer's side of the quantity.</summary>
    public string? MaxText =>
        AtMax
            ? "Max stock available: " + (Line.IsLoose
                ? ParchoonMath.Label(Line.AvailableStock, Line.LooseKgPerBag, "bag")
                : Domain.Stock.StockText.Stock(Line.AvailableStock, Line.UnitType, Line.PackSize, Line.Product.BagWeightKg))
            : null;

    public string TotalText => Fmt.Money(Line.Total);

    /// <summary>Only someone who changes the price every bill gets to type it.</summary>
    public bool CanEditPrice => _owner.CanGiveDiscount || _owner.CanTypeBookedRate(Line);

    /// <summary>Why the price box is read-only, for the tooltip that explains it.</summary>
    public string PriceTooltip => CanEditPrice
        ? "Price per " + QtyUnit + " (F6)"
        : QuavaRix.Domain.Access.Permissions.DenialReason(QuavaRix.Domain.Access.AppAction.GiveDiscount);

    /// <summary>
    /// Pulls the fields off the cart again - used after every RefreshCart() so a rounded
    /// figure shows; a box the cashier is still editing is left alone rather than clobbered.
    /// </summary>
    internal void Load(CartLine line)
    {
        Line = line;
        // Held around the three writes so the changed hooks below do not mark what Load itself
        // puts in as the cashier's typing.
        _writing = true;
        if (!_qtyDirty) QtyText = Domain.Sales.PosTill.DisplayQty(line);
        if (!_priceDirty) PriceText = Num.Text(line.SalePrice);
        // A percent discount is left as typed, because the cart keeps the per-unit amount and
        // writing that back would turn "10" percent into a flat figure.
        if (!_discountDirty && !DiscountIsPercent)
            DiscountText = line.Discount > 0 ? Num.Text(line.Discount) : string.Empty;
        _writing = false;

        // Everything else on the row - stock, availability, the tooltips - can differ too.
        OnPropertyChanged(string.Empty);
    }

    public void CommitAll()
    {
        // Quantity goes first: the price and discount commits that follow act on the line as the
        // quantity edit left it.
        CommitQty();
        CommitPrice();
        CommitDiscount();
    }

    public void CommitQty()
    {
        if (!_qtyDirty) return;
        // Cleared before the owner is called, so a Load during that call rewrites this box instead
        // of skipping it as still being edited.
        _qtyDirty = false;

        var text = QtyText.Trim();

        // Zero means "take the line off" - Ctrl+Delete - because "repeat pressing delete
        // until the quantity removes it completely" was never what anyone wanted.
        if (Num.Parse(text) is { } typed && typed <= 0)
        {
            Note = "Use Remove (Ctrl+Delete) to take a line off the bill.";
            // Puts the committed quantity back in the box, since the dirty flag is already down.
            Load(Line);
            return;
        }

        // A null return clears any earlier note, so a successful edit removes the last reason.
        Note = _owner.TypeQuantity(this, text);
    }

    public void CommitPrice()
    {
        if (!_priceDirty) return;
        _priceDirty = false;
        _owner.TypePrice(this, PriceText);
    }

    public void CommitDiscount()
    {
        if (!_discountDirty) return;
        _discountDirty = false;
        _owner.TypeLineDiscount(this, DiscountText, DiscountIsPercent);
    }

    /// <summary>
    /// The ^D key: flat amount and percent of cost with the same number meaning very
    /// different things, so it swaps what is typed. Whatever is already there is committed
    /// and converted, rather than being left to be read as the other kind.
    /// </summary>
    public void ToggleDiscountMode()
    {
        // The discount shares the price box's permission, so a cashier who cannot edit the price
        // cannot switch the discount mode either.
        if (!CanEditPrice) return;

        DiscountIsPercent = !DiscountIsPercent;
        // What the cashier typed is committed in the new mode, so "10" then % gives ten percent;
        // an empty box commits nothing.
        if (_discountDirty)
        {
            _discountDirty = DiscountText.Trim().Length > 0;
            CommitDiscount();
        }
        // A box that only shows the cart's figure is re-read in the new mode instead: a flat
        // amount comes off the cart, and a percent box starts empty, which commits nothing and
        // leaves the line's discount as it is.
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

    partial void OnQtyTextChanged(string value) { if (!_writing) _qtyDirty = true; }
    partial void OnPriceTextChanged(string value) { if (!_writing) _priceDirty = true; }
    partial void OnDiscountTextChanged(string value) { if (!_writing) _discountDirty = true; }
}
