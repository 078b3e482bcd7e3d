/*
 * Checks wholesale selling from the till through to stock, the shop's khata and invoice numbering.
 * Each test builds its own database from TestShop, which the using declaration disposes at the
 * end. Admin, AddProduct and AddUreaBags come from SellingTests through the static import. The
 * tests cover four cases: a credit bill posted and then cancelled, the sale type resetting when
 * the tab is left, invoice numbering on Postgres when numbers are already taken, and removing one
 * line of a two-line cart.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;
using QuavaRix.Domain.Wholesale;
using QuavaRix.Tests.Data;
using static QuavaRix.Tests.Domain.SellingTests;

namespace QuavaRix.Tests.Domain;

public sealed class SellingWholesaleTests
{
    [Fact]
    public void A_wholesale_bill_to_a_shop_goes_on_its_khata_and_its_cancellation_takes_it_off()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        // Twenty bags at 150 each, so the ten-bag bill below totals 10 × 150 = 1500 and leaves 20
        // − 10 = 10 in stock.
        long urea = AddProduct(db, "Urea 50kg", 150m, 20m);
        var shops = new ShopRepository(db);
        long shopId = shops.Insert(new PartyActor(Admin, Permissions.BuiltIn), new ShopForm("Kissan Traders"));
        // The cancellation further down runs with this setting turned on.
        new SettingsRepository(db).Set("delete_sale_enabled", "true");

        // As WholesaleBackend.Complete: a credit bill of ten bags to the shop.
        var till = new WholesaleTill();
        till.Open(null);
        till.SelectParty(WholesaleParty.FromShop(shops.GetById(shopId)!));
        till.Cart.AddProduct(new ProductRepository(db).GetById(urea)!, 10m);
        // CheckoutAnswers.None supplies no answers to checkout questions, so the bill goes through
        // with the till exactly as it stands.
        WholesaleCheckoutResult result = new WholesaleService(db).Complete(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None);

        Sale bill = result.Bill!;
        Assert.Equal(1500m, bill.Total);
        // The sale type was never switched, so the whole 1500 is owed by the shop.
        Assert.Equal(1500m, shops.GetById(shopId)!.Balance);
        Assert.Equal(10m, new ProductRepository(db).GetById(urea)!.Quantity);
        ShopStatement statement = new ShopKhataService(db).Statement(Admin, Permissions.BuiltIn, shopId);
        // A single statement line shows that one bill posts exactly one khata entry.
        Assert.Equal(1500m, Assert.Single(statement.Lines).Balance);

        // As WholesaleBackend.Cancel, from the bills screen's button.
        Assert.True(new WholesaleService(db).Cancel(Admin, Permissions.BuiltIn, bill.Id, WholesaleCancelEntryPoint.Button));
        // Cancelling undoes both effects of the bill: the shop's balance returns to zero and the
        // ten bags go back to stock.
        Assert.Equal(0m, shops.GetById(shopId)!.Balance);
        Assert.Equal(20m, new ProductRepository(db).GetById(urea)!.Quantity);
        // The statement runs newest first: the cancellation on top, back to nothing owed.
        statement = new ShopKhataService(db).Statement(Admin, Permissions.BuiltIn, shopId);
        Assert.Equal(2, statement.Lines.Count);
        Assert.Equal(0m, statement.Lines[0].Balance);
    }

    [Fact]
    public void A_bill_finished_after_leaving_the_tab_is_posted_as_the_reset_screen_shows()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 20m);
        var shops = new ShopRepository(db);
        long shopId = shops.Insert(new PartyActor(Admin, Permissions.BuiltIn), new ShopForm("Kissan Traders"));

        // Cash picked with the shop, then the tab left and come back to: the screen is Credit again.
        var till = new WholesaleTill();
        till.Open(null);
        till.SelectParty(WholesaleParty.FromShop(shops.GetById(shopId)!));
        till.Cart.AddProduct(new ProductRepository(db).GetById(urea)!, 10m);
        // Cash is chosen here and then discarded by the return below.
        till.SwitchSaleType("Cash");
        till.ReturnToScreen(null);
        // The party is chosen again after the return, so the bill still goes to the shop.
        till.SelectParty(WholesaleParty.FromShop(shops.GetById(shopId)!));
        Sale bill = new WholesaleService(db).Complete(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Bill!;

        // Credit with nothing paid proves the earlier Cash choice did not survive the return to
        // the screen.
        Assert.Equal(("Credit", 0m), (till.SaleType, bill.PaidAmount));
        Assert.Equal(1500m, shops.GetById(shopId)!.Balance);
    }

    [Fact]
    public void A_wholesale_bill_on_postgres_passes_the_retail_numbers_beside_a_tills_series()
    {
        using var file = TestShop.Create();
        // The Postgres copy is built from the file shop, and the using declarations dispose it
        // before the file.
        using var hosted = TestPostgresShop.MoveFrom(file);
        AgroDatabase db = hosted.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 20m);
        var shops = new ShopRepository(db);
        long shopId = shops.Insert(new PartyActor(Admin, Permissions.BuiltIn), new ShopForm("Kissan Traders"));
        var products = new ProductRepository(db);
        string[] numbers = Enumerable.Range(0, 3).Select(_ =>
        {
            var retail = new PosTill();
            retail.Open(null);
            retail.SwitchSaleType("Cash");
            retail.Cart.AddProduct(products.GetById(urea)!, 1m);
            return new SaleService(db).Checkout(Admin, Permissions.BuiltIn, retail, CheckoutAnswers.None).Sale!.InvoiceNumber;
        }).ToArray();
        // Each retail cash sale of one bag takes the next shared number.
        Assert.Equal(["INV-00001", "INV-00002", "INV-00003"], numbers);
        // The last bill is one a till of counter T2 numbered in its own series, and the shared
        // counter is behind, as an older backup leaves it.
        db.Write(s =>
        {
            s.Execute("UPDATE sales SET invoice_number = 'INV-T2-00001' WHERE invoice_number = 'INV-00003'");
            // With the counter at 2, INV-00002 is still taken, while INV-00003 was freed by the
            // rename above.
            SettingsRepository.Set(s, "invoice_next_seq", "2");
        });

        var till = new WholesaleTill();
        till.Open(null);
        till.SelectParty(WholesaleParty.FromShop(shops.GetById(shopId)!));
        till.Cart.AddProduct(products.GetById(urea)!, 2m);
        Sale bill = new WholesaleService(db).Complete(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Bill!;

        // Getting INV-00003 shows that the wholesale bill steps past a number already in use
        // instead of repeating it.
        Assert.Equal("INV-00003", bill.InvoiceNumber);
    }
    [Fact]
    public void Removing_the_loose_line_of_a_wholesale_bill_keeps_its_bagged_line()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        (Product product, ProductBatch batch) = AddUreaBags(db);

        // As TillAdd places them on the wholesale cart: one full bag, then 25 kg loose.
        var till = new WholesaleTill();
        till.Open(null);
        // Placed at the batch's full quantity, this line holds one whole bag.
        TillStock.Place(till.Cart, product, batch, batch.Quantity);
        // Twenty-five of a bag's 50 kg sold loose become a second line, marked IsLoose.
        TillStock.Place(till.Cart, product, batch, batch.Quantity, 25m, 50m);

        till.RemoveLine(till.Cart.State.Items.Single(i => i.IsLoose));

        CartLine left = Assert.Single(till.Cart.State.Items);
        // Only the loose line is removed: one line is left, not loose, with its quantity still 1.
        Assert.Equal((false, 1m), (left.IsLoose, left.Quantity));
    }
}
