/*
 * Asks whether one batch of a product is sold as a whole bag or loose by Kg. The constructor
 * splits the batch quantity into whole bags and loose Kg with ParchoonMath.SplitStock, and the
 * detail texts read from that split. Each option is offered only when ParchoonPolicy allows it.
 * FullBag and Loose check the same flags, so choosing an unavailable option leaves the dialog
 * open. Esc resolves Answer with ParchoonChoice's default value through the base Cancel.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Domain.Catalog;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// The two ways a bag on hand can become a sale line, asked once the product
/// and its stock are known.
///
/// "Sell the whole bag" is offered only while a sealed bag is still there to
/// sell, and "sell loose by Kg" only while the product carries a parchoon
/// rate.
/// </summary>
public sealed partial class ParchoonPickerDialog : PosDialog<ParchoonChoice>
{
    public ParchoonPickerDialog(Product product, ProductBatch batch, decimal kgPerBag, decimal bagPrice)
    {
        Product = product;
        Batch = batch;
        KgPerBag = kgPerBag;
        BagPrice = bagPrice;
        // Computed once from the batch quantity when the dialog opens, and not updated afterwards.
        Split = ParchoonMath.SplitStock(batch.Quantity, kgPerBag);
    }

    public Product Product { get; }
    public ProductBatch Batch { get; }
    public decimal KgPerBag { get; }
    public decimal BagPrice { get; }

    public BagsAndKg Split { get; }

    public override string Title => Product.Name;

    /// <summary>
    /// Null parts are filtered out, so separators appear only between the parts that are present.
    /// For example, with no batch number and no expiry the subtitle is just the bag size.
    /// </summary>
    public override string Subtitle => string.Join("  ·  ", new string?[]
        {
            Fmt.Qty(KgPerBag) + " Kg bag",
            Batch.BatchNumber is { Length: > 0 } and not "DEFAULT" ? "Batch " + Batch.BatchNumber : null,
            Batch.Expiry is { } ed ? "Exp: " + Fmt.Date(ed) : null,
        }.Where(s => s is not null));

    public override string Icon => "package";
    public override double Width => 460;

    public bool CanFullBag => ParchoonPolicy.CanSellFullBag(Batch.Quantity, KgPerBag);
    public bool CanLoose => ParchoonPolicy.CanSellLoose(Product.ParchoonPrice);

    /// <summary>
    /// Singular or plural by count: one bag reads "1 bag available", three read "3 bags available".
    /// </summary>
    public string FullBagDetail => CanFullBag
        ? Split.Bags.ToString(CultureInfo.InvariantCulture) + " " + (Split.Bags == 1 ? "bag" : "bags") + " available"
        : "No sealed bag left — sell the open stock by Kg";

    /// <summary>
    /// If loose Kg is already open, the text says how much. Otherwise it warns that a sealed bag
    /// will be opened.
    /// </summary>
    public string LooseDetail => CanLoose
        ? Split.HasLoose ? $"{Domain.Stock.StockText.Qty(Split.LooseKg)} Kg already open" : "A bag will be opened"
        : "Set a parchoon rate on this product to sell loose";

    public string BagPriceText => Fmt.Money(BagPrice);
    public string LoosePriceText => Fmt.Money(Product.ParchoonPrice);
    public string StockLine => "In stock: " + ParchoonMath.Label(Batch.Quantity, KgPerBag);
    public string Hint => "B or 1: full bag  ·  K or 2: loose by Kg  ·  Esc to close";

    [RelayCommand]
    public void FullBag()
    {
        // Does nothing when no sealed bag is left, matching the greyed-out option.
        if (CanFullBag)
        {
            Complete(ParchoonChoice.FullBag);
        }
    }

    [RelayCommand]
    public void Loose()
    {
        // Without a parchoon rate the loose option cannot complete the dialog.
        if (CanLoose)
        {
            Complete(ParchoonChoice.Loose);
        }
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (modifiers != ModifierKeys.None)
        {
            return false;
        }
        // Both the letter and the digit keys (top row or numpad) are reported as handled even when
        // the option is unavailable, so the key is consumed and the dialog stays open.
        switch (key)
        {
            case Key.B or Key.D1 or Key.NumPad1:
                FullBag();
                return true;
            case Key.K or Key.D2 or Key.NumPad2:
                Loose();
                return true;
            default:
                return false;
        }
    }
}
