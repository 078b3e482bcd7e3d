/*
 * Covers catalogue and stock work against a fresh test shop: categories and products created and
 * edited, loose kilos sold from a bagged batch, stock adjustments with the low, expiring, expired
 * and awaiting-purchase alerts, switching a product off, and top sellers across a rename and a
 * return. Most products go through ProductService with the shared Admin and built-in permissions.
 * Stored state is then read back through ProductRepository and ProductBatchRepository. Sales are
 * checked out through a PosTill and SaleService, or through the CashSale helper of
 * SellingReturnsTests.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Audit;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;
using QuavaRix.Tests.Data;
using static QuavaRix.Tests.Domain.SellingTests;

namespace QuavaRix.Tests.Domain;

public sealed class SellingCatalogTests
{
    [Fact]
    public void A_product_is_added_under_a_category_edited_and_its_price_change_kept_in_the_audit()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        // As CatalogBackend: categories straight through the repository, products through ProductService.
        var categories = new CategoryRepository(db);
        // Insert returns the new id; the row is read back from GetAll and renamed with a record
        // copy, and Update is expected to report one row changed.
        long fertiliser = categories.Insert("Fertiliser", "Bags");
        Category added = categories.GetAll().Single(c => c.Id == fertiliser);
        Assert.Equal(1, categories.Update(added with { Name = "Fertilisers" }));
        var service = new ProductService(new ProductRepository(db));
        var draft = new ProductDraft
        {
            Name = "Urea 50kg", CategoryId = fertiliser, UnitType = "Bag", SalePrice = 150m, PurchasePrice = 120m,
            OpeningQuantity = 10m,
        };
        long urea = service.Create(Admin, Permissions.BuiltIn, draft);

        // The update reuses the same draft, which still holds OpeningQuantity 10. The stock check
        // below expects 10, not 20, so updating does not add the opening quantity again.
        Assert.Equal(1, service.Update(Admin, Permissions.BuiltIn, urea, draft with { Name = "Urea (Sona) 50kg", SalePrice = 160m }));

        Product product = new ProductRepository(db).GetById(urea)!;
        // The category name read with the product is the renamed one, Fertilisers.
        Assert.Equal(("Urea (Sona) 50kg", 160m, "Fertilisers", 10m),
            (product.Name, product.SalePrice, product.CategoryName, product.Quantity));
        // Exactly one audit entry is expected for the product, the sale price going from 150 to
        // 160, although the name changed in the same update.
        AuditEntry change = Assert.Single(db.Read(s => AuditLog.List(s, "product", urea, null, 300)));
        Assert.Equal(("sale_price", "150", "160"), (change.Field, change.OldValue, change.NewValue));
    }

    [Fact]
    public void Loose_kilos_sold_from_a_bag_leave_bags_and_kilos_in_stock()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = new ProductService(new ProductRepository(db)).Create(Admin, Permissions.BuiltIn, new ProductDraft
        {
            Name = "Urea 50kg", UnitType = "Bag", SalePrice = 150m, PurchasePrice = 120m, ParchoonPrice = 4m,
            BagWeightKg = 50m, OpeningQuantity = 10m,
        });
        Product product = new ProductRepository(db).GetById(urea)!;
        ProductBatch batch = new ProductBatchRepository(db).GetByProductId(urea, true).Single();
        // Kilos per bag come from the product's 50 kg bag weight and the batch pack size; the test
        // expects a value here.
        decimal kgPerBag = ParchoonPolicy.ResolveKgPerBag(product.BagWeightKg, batch.PackSize)!.Value;

        // As the till's kg entry: 25 kg loose, paid in cash.
        Assert.True(ParchoonPolicy.IsValidLooseEntry(25m, ParchoonMath.PlanLooseSale(batch.Quantity, kgPerBag, 25m)));
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.Cart.AddLoose(product, 25m, kgPerBag, batch.Id, batch.BatchNumber, batch.PackSize, batch.UnitType, batch.Quantity);
        Sale sale = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;

        // Total 100 is 25 kg at the loose price of 4 per kg. The line shows 25 as its display
        // quantity while stock is kept in bags.
        Assert.Equal(100m, sale.Total);
        Assert.Equal(25m, sale.Items.Single().DisplayQuantity);
        decimal left = new ProductRepository(db).GetById(urea)!.Quantity;
        // 25 kg of a 50 kg bag is 0.5 bag, so 10 - 0.5 = 9.5 are left, labelled as 9 whole bags
        // plus 25 kg.
        Assert.Equal(9.5m, left);
        Assert.Equal("9 bags + 25 Kg", ParchoonMath.Label(left, kgPerBag));
    }

    [Fact]
    public void Stock_is_adjusted_and_the_alerts_show_low_expiring_expired_and_pending_stock()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var service = new ProductService(new ProductRepository(db));
        // Expiry dates are set from the database clock, so spray expires in 10 days and seed
        // expired yesterday whatever day the test runs.
        DateOnly today = DateOnly.FromDateTime(db.Clock.LocalNow);
        long spray = service.Create(Admin, Permissions.BuiltIn, new ProductDraft
            { Name = "Spray 1L", SalePrice = 900m, PurchasePrice = 700m, OpeningQuantity = 12m, OpeningExpiry = today.AddDays(10) });
        long seed = service.Create(Admin, Permissions.BuiltIn, new ProductDraft
            { Name = "Seed 10kg", SalePrice = 500m, PurchasePrice = 400m, OpeningQuantity = 4m, OpeningExpiry = today.AddDays(-1) });
        // A product carried over from 1.x: stock on the product, no batch behind it.
        db.Write(s => s.Execute("INSERT INTO products (name, quantity, sale_price, purchase_price, is_active, created_at) " +
            "VALUES ('Old DAP', 6, 200, 200, 1, '2026-01-01 00:00:00')"));

        // As StockBackend.Adjust from the adjustment dialog: five taken out, two added on a new batch.
        var adjust = new StockAdjustmentService(db);
        StockAdjustmentResult removed = adjust.Adjust(Admin, Permissions.BuiltIn, new StockAdjustmentRequest(spray, AdjustType.Remove, 5m, "Leaking"));
        StockAdjustmentResult addedBack = adjust.Adjust(Admin, Permissions.BuiltIn, new StockAdjustmentRequest(spray, AdjustType.Add, 2m, "Found in store"));
        // Remove 5 takes spray from 12 to 7. Add 2 takes it to 9 and is expected to create a new
        // batch. Each adjustment leaves one Adjustment movement.
        Assert.Equal((12m, 7m), (removed.PreviousTotal, removed.NewTotal));
        Assert.Equal(9m, addedBack.NewTotal);
        Assert.NotNull(addedBack.CreatedBatchId);
        Assert.Equal(2, new ProductRepository(db).GetMovementHistory(spray).Count(m => m.MovementType == "Adjustment"));

        var settings = new QuavaRix.Domain.Settings.SettingsRepository(db).GetAll();
        Product sprayNow = new ProductRepository(db).GetById(spray)!;
        // With the default settings, the low-stock threshold and the product's reorder level are
        // expected to mark 9 units as Low.
        Assert.Equal(StockLevel.Low, StockAlerts.InventoryChipLevel(sprayNow.Quantity, StockAlerts.ReorderLevel(sprayNow, StockAlerts.LowStockThreshold(settings))));
        var batches = new ProductBatchRepository(db);
        // Only the spray batch, 10 days out, falls inside the expiry alert window.
        Assert.Equal(spray, Assert.Single(batches.GetExpiring(StockAlerts.ExpiryAlertDays(settings))).ProductId);
        // Seed's batch, dated yesterday, is the only expired one.
        Assert.Equal(seed, Assert.Single(batches.GetExpired()).ProductId);
        // Old DAP is the only product listed, being stock with no batch behind it. Its equal sale
        // and purchase prices leave it no margin.
        Product pending = Assert.Single(new ProductRepository(db).GetAwaitingPurchase());
        Assert.Equal("Old DAP", pending.Name);
        Assert.True(PendingStock.HasNoMargin(pending));
    }

    [Fact]
    public void A_product_switched_off_with_stock_leaves_the_batch_stock_register()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var service = new ProductService(new ProductRepository(db));
        var draft = new ProductDraft { Name = "Spray 1L", SalePrice = 900m, PurchasePrice = 700m, OpeningQuantity = 3m };
        long spray = service.Create(Admin, Permissions.BuiltIn, draft);
        long seed = service.Create(Admin, Permissions.BuiltIn,
            new ProductDraft { Name = "Seed 10kg", SalePrice = 500m, PurchasePrice = 400m, OpeningQuantity = 4m });

        // Spray is switched off with ConfirmSwitchOff true while it still holds 3 units. Its batch
        // then drops out of the stock register, leaving only seed's.
        service.Update(Admin, Permissions.BuiltIn, spray, draft with { IsActive = false, ConfirmSwitchOff = true });

        Assert.Equal(seed, Assert.Single(new ProductBatchRepository(db).GetStockRegister()).ProductId);
    }

    [Fact]
    public void A_product_renamed_between_sales_is_one_top_seller_with_its_return_taken_off_once()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var service = new ProductService(new ProductRepository(db));
        var draft = new ProductDraft { Name = "Urea 50kg", SalePrice = 150m, PurchasePrice = 120m, OpeningQuantity = 10m };
        long urea = service.Create(Admin, Permissions.BuiltIn, draft);
        // Two bags are sold under the old name, then the product is renamed, then three more are
        // sold under the new name.
        SellingReturnsTests.CashSale(db, urea, 2m);
        service.Update(Admin, Permissions.BuiltIn, urea, draft with { Name = "Urea (Sona) 50kg" });
        Sale renamed = SellingReturnsTests.CashSale(db, urea, 3m);
        var returns = new ReturnService(db);
        ReturnDialog dialog = returns.OpenDialog(Admin, Permissions.BuiltIn, ReturnEntryPoint.SaleHistory, ReturnBook.Retail, renamed.Id)!;
        // One bag of the three on the renamed sale is returned for cash.
        dialog.TypeQuantity(dialog.Lines[0].Item.Id, "1");
        dialog.SelectRefundMode(RefundModes.Cash);
        returns.Record(Admin, Permissions.BuiltIn, ReturnEntryPoint.SaleHistory, dialog, null, true);

        // As the dashboard and the reports read it: 2 + 3 sold, 1 back.
        DateTime now = db.Clock.LocalNow;
        TopSellingProduct top = Assert.Single(new ProductRepository(db).GetTopSelling(10, now.AddDays(-1), now.AddDays(1)));
        // Both sales group under one product id despite the rename. That gives 2 + 3 - 1 = 4 bags
        // and 4 × 150 = 600, with the returned bag taken off once.
        Assert.Equal((urea, 4m, 600m), (top.ProductId, top.TotalQty, top.TotalAmount));
    }
}
