using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Catalog;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>
/// One awaiting-purchase item.
/// </summary>
public sealed class PendingRow
{
    public PendingRow(Product product) => Product = product;

    public Product Product { get; }

    public string Name => Product.Name;

    /// <summary>Company, purchase cost and sell cost on one line.</summary>
    public string Details => string.Join("  ·  ",
        new[]
        {
            string.IsNullOrWhiteSpace(Product.Company) ? null : Product.Company,
            "Cost " + Fmt.Money(Product.PurchasePrice),
            "Sells " + Fmt.Money(Product.SalePrice),
        }.OfType<string>());

    /// <summary>
    /// Nothing to sell with: an opening product whose sell cost was never set,
    /// not what was paid for it.
    /// </summary>
    public bool NoMargin => PendingStock.HasNoMargin(Product);

    /// <summary>The opening stock, in units and kg — shown, but cannot be sold.</summary>
    public string StockText => QuavaRix.Domain.Stock.StockText.Stock(Product.Quantity, Product.UnitType, Product.PackSize, Product.BagWeightKg);

    public string PurchaseTip => "Complete Purchase of " + Product.Name;
}

/// <summary>
/// Opening stock that cannot be sold yet — with its one action: complete the
/// purchase, which is what turns the opening batch into sellable stock.
/// </summary>
[Page("pendingStock")]
public sealed partial class PendingStockViewModel : DialogPageViewModel
{
    public const string PurchasesRoute = "purchases";
    public const string PrefillProductParam = "prefillProductId";
    public const string PrefillQuantityParam = "prefillQuantity";
    public const string PurchasesMissing =
        "The purchase form comes with the Purchases screen, which is not in this version yet.";

    private readonly StockBackend _backend;

    public PendingStockViewModel(QuavaRix.Desktop.Services.AppServices app, StockBackend backend) : base(app)
        => _backend = backend;

    /// <summary>
    /// The list is rebuilt on a shop switch because pending items belong to the current shop.
    /// </summary>
    public override bool ReloadsOnShopChange => true;

    public override string Title => "Pending Stock";
    public override string Subtitle => "Opening stock that cannot be sold until it is purchased";
    public override string Icon => "package-open";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(HasRows), nameof(Headline))]
    private IReadOnlyList<PendingRow> _rows = [];

    public bool IsEmpty => Rows.Count == 0;
    public bool HasRows => Rows.Count > 0;

    /// <summary>One-liner above the list.</summary>
    public string Headline => $"{Rows.Count} {(Rows.Count == 1 ? "product has" : "products have")} " +
                              "stock that cannot be billed";

    /// <summary>"Complete Purchase" is one click away from Purchases — only for those allowed there.</summary>
    public bool CanPurchase => App.Shell.Can("managePurchases");

    /// <summary>
    /// The query runs through LoadDataAsync on MainSlot, and Rows is only assigned in the
    /// completion callback.
    /// </summary>
    protected override Task OnLoadAsync() => LoadDataAsync(
        () => _backend.AwaitingPurchase().Select(p => new PendingRow(p)).ToList(),
        rows =>
        {
            Rows = rows;
            // CanPurchase is computed on each read and has no backing field, so it is raised by
            // hand after every load to pick up a change of user or shop.
            OnPropertyChanged(nameof(CanPurchase));
        },
        MainSlot);

    /// <summary>
    /// Opens Purchases with the product picked and the item's quantity as a
    /// default — the operator pays it in and posts the purchase there.
    /// </summary>
    [RelayCommand]
    private async Task CompletePurchase(PendingRow? row)
    {
        // Re-checks the permission at click time even though the button is already hidden by
        // CanPurchase, and returns quietly on a null row.
        if (row is null || !Guard("managePurchases", AppAction.ManagePurchases)) return;

        // When the Purchases route is not registered, a toast explains why nothing happened
        // instead of navigating to a page that does not exist.
        if (!App.Navigator.Has(PurchasesRoute))
        {
            App.Toasts.Info(PurchasesMissing, "Purchases");
            return;
        }

        // Both values travel as invariant-culture strings, so a decimal comma in the shop's locale
        // cannot corrupt the quantity the purchase form parses.
        await App.Navigator.GoAsync(PurchasesRoute, new Dictionary<string, string>
        {
            [PrefillProductParam] = row.Product.Id.ToString(CultureInfo.InvariantCulture),
            [PrefillQuantityParam] = Dec.ToInvariant(row.Product.Quantity),
        });
    }
}
