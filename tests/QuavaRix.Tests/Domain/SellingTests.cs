/*
 * Holds the helpers shared by the selling tests, together with the till checkout tests themselves.
 * Admin, AddProduct, AddUreaBags and AddCustomer build a signed-in user, products with opening
 * stock and customers in the database a test opened from TestShop. Other test classes import these
 * helpers through a static using. The tests fill a PosTill cart, set sale type, customer and paid
 * amount, and hand it to SaleService.Checkout, ParkedSaleStore or the cart's own editing. Stock,
 * balances, ledger entries and invoice numbers are then read back from the database.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

public sealed class SellingTests
{
    /// <summary>The seeded Admin, as the desktop hands a signed-in user to the Domain.</summary>
    internal static readonly UserAccount Admin = new(1, "Admin", "admin", "Admin", true, null, string.Empty);

    /// <summary>
    /// Purchase price is set 30 below the sale price, so a 150 product costs 120. The product is
    /// created through ProductService with the given opening quantity, and its new id is returned.
    /// </summary>
    internal static long AddProduct(AgroDatabase db, string name, decimal price, decimal quantity) =>
        new ProductService(new ProductRepository(db)).Create(Admin, Permissions.BuiltIn,
            new ProductDraft { Name = name, SalePrice = price, PurchasePrice = price - 30m, OpeningQuantity = quantity });

    // Ten 50 kg bags of urea at 150, in one batch that can be sold by the bag or loose by the kg.
    internal static (Product Product, ProductBatch Batch) AddUreaBags(AgroDatabase db)
    {
        // No ParchoonPrice is set, which the loose-kilo test at the bag's rate depends on.
        long urea = new ProductService(new ProductRepository(db)).Create(Admin, Permissions.BuiltIn, new ProductDraft
        {
            Name = "Urea 50kg", UnitType = "Bag", SalePrice = 150m, PurchasePrice = 120m,
            BagWeightKg = 50m, OpeningQuantity = 10m,
        });
        // The product is returned with the single batch that GetByProductId(urea, true) yields,
        // the one opened with the stock.
        return (new ProductRepository(db).GetById(urea)!, new ProductBatchRepository(db).GetByProductId(urea, true).Single());
    }

    internal static Customer AddCustomer(AgroDatabase db, string name, decimal creditLimit = 0m)
    {
        var repo = new CustomerRepository(db);
        // The customer is inserted as Admin through a PartyActor from the sale screen entry point,
        // then re-read so callers get stored values such as Balance.
        long id = repo.Insert(new PartyActor(Admin, Permissions.BuiltIn), new CustomerForm(name, CreditLimit: creditLimit),
            CustomerEntryPoint.SaleScreen);
        return repo.GetById(id)!;
    }

    [Fact]
    public void A_cash_sale_at_the_till_takes_stock_and_the_next_invoice_number()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long productId = new ProductService(new ProductRepository(db)).Create(Admin, Permissions.BuiltIn,
            new ProductDraft { Name = "Urea 50kg", SalePrice = 150m, PurchasePrice = 120m, OpeningQuantity = 10m });
        // Peeking the next retail number does not use it up; the equality below shows the sale
        // receives this same number.
        string before = db.Read(s => InvoiceNumbering.PeekRetail(s).Number);

        // As PosBackend.Checkout is reached from the till: a cash bill of three, paid in full.
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, 3m);
        till.TypePaid("450");
        CheckoutResult result = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None);

        Assert.True(result.Completed);
        // Worked through: the sale takes the peeked number and totals 3 × 150 = 450. Stock falls
        // 10 - 3 = 7, the next peek moves on, and the cart is cleared for the next bill.
        Assert.Equal(before, result.Sale!.InvoiceNumber);
        Assert.Equal(450m, result.Sale.Total);
        Assert.Equal(7m, new ProductRepository(db).GetById(productId)!.Quantity);
        Assert.NotEqual(before, db.Read(s => InvoiceNumbering.PeekRetail(s).Number));
        Assert.True(till.Cart.State.IsEmpty);
    }

    [Fact]
    public void A_credit_sale_of_two_products_goes_on_the_customers_khata()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        long dap = AddProduct(db, "DAP 50kg", 200m, 5m);
        Customer ali = AddCustomer(db, "Ali Raza");
        var products = new ProductRepository(db);

        var till = new PosTill();
        till.Open(null);
        // No sale type is switched here; with a customer selected and nothing paid, the whole bill
        // stays on the balance.
        till.SelectCustomer(ali);
        till.Cart.AddProduct(products.GetById(urea)!, 2m);
        till.Cart.AddProduct(products.GetById(dap)!, 1m);
        CheckoutResult first = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None);

        // The next bill on the same till, cash this time: its number follows the first.
        till.SwitchSaleType("Cash");
        till.Cart.AddProduct(products.GetById(dap)!, 1m);
        CheckoutResult second = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None);

        // The first bill is 2 × 150 + 1 × 200 = 500, all unpaid. The 200 cash bill is paid in full
        // with nothing typed. Urea falls to 10 - 2 = 8 and DAP to 5 - 2 = 3, and the customer owes
        // only the credit bill's 500.
        Assert.Equal(500m, first.Sale!.Total);
        Assert.Equal(500m, first.Sale.Balance);
        Assert.Equal(200m, second.Sale!.PaidAmount);
        Assert.NotEqual(first.Sale.InvoiceNumber, second.Sale.InvoiceNumber);
        Assert.Equal(8m, products.GetById(urea)!.Quantity);
        Assert.Equal(3m, products.GetById(dap)!.Quantity);
        Assert.Equal(500m, new CustomerRepository(db).GetById(ali.Id)!.Balance);
        // The ledger entry for the first sale is picked by its reference id and records the
        // running balance of 500.
        LedgerEntry credit = Assert.Single(db.Read(s => LedgerPosting.Entries(s, "customer", ali.Id)),
            e => e.ReferenceId == first.Sale.Id);
        Assert.Equal(500m, credit.BalanceAfter);
    }

    [Fact]
    public void A_parked_bill_comes_back_whole_and_leaves_the_held_list()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        Customer ali = AddCustomer(db, "Ali Raza");
        var products = new ProductRepository(db);
        var store = new ParkedSaleStore(db);

        var till = new PosTill();
        till.Open(null);
        till.SelectCustomer(ali);
        till.Cart.AddProduct(products.GetById(urea)!, 4m);
        // The hold request is read from the cart before AfterHold empties it.
        long heldId = store.Park(Admin, Permissions.BuiltIn, till.HoldRequest("Ali's order"));
        till.AfterHold();

        ParkedSale held = Assert.Single(store.GetAll());
        Assert.Equal(heldId, held.Id);
        // The held total is 4 × 150 = 600.
        Assert.Equal(600m, held.Total);
        Assert.True(till.Cart.State.IsEmpty);

        (int dropped, int trimmed) = till.Resume(held, products.GetById);
        // Resume looks products up through GetById. The parked row is then deleted with the reason
        // resumed, leaving none.
        Assert.True(store.Delete(Admin, Permissions.BuiltIn, held.Id, "resumed"));
        // Both counts are zero, since the product still exists with 10 in stock.
        Assert.Equal((0, 0), (dropped, trimmed));
        Assert.Equal(ali.Id, till.CustomerId);
        Assert.Equal(4m, Assert.Single(till.Cart.State.Items).Quantity);
        Assert.Equal(0L, store.Count());
    }

    [Fact]
    public void An_empty_cart_and_a_credit_sale_over_the_limit_are_refused()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        Customer ali = AddCustomer(db, "Ali Raza", creditLimit: 400m);
        var sales = new SaleService(db);

        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        // A cash checkout with an empty cart is refused with the code cart_empty.
        Assert.Equal("cart_empty", Assert.Throws<CheckoutRefusedException>(
            () => sales.Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None)).Code);

        till.SwitchSaleType("Credit");
        till.SelectCustomer(ali);
        till.Cart.AddProduct(new ProductRepository(db).GetById(urea)!, 3m);
        // 3 × 150 = 450 on credit exceeds the 400 limit and is refused with credit_limit. Stock
        // stays 10 and the balance 0, so the refused checkout wrote nothing.
        Assert.Equal("credit_limit", Assert.Throws<CheckoutRefusedException>(
            () => sales.Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None)).Code);
        Assert.Equal(10m, new ProductRepository(db).GetById(urea)!.Quantity);
        Assert.Equal(0m, new CustomerRepository(db).GetById(ali.Id)!.Balance);
    }

    [Fact]
    public void A_cash_sale_with_nothing_typed_paid_is_not_held_against_the_customers_credit_limit()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        Customer ali = AddCustomer(db, "Ali Raza", creditLimit: 400m);

        // A cash bill of 450 for a customer with a 400 limit, the paid box left empty: paid in full.
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.SelectCustomer(ali);
        till.Cart.AddProduct(new ProductRepository(db).GetById(urea)!, 3m);
        // An empty paid box on a cash bill counts as paid in full, so the 450 never reaches the
        // balance and the 400 limit is not applied.
        till.TypePaid("");
        CheckoutResult result = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None);

        Assert.Equal(450m, result.Sale!.PaidAmount);
        Assert.Equal(0m, new CustomerRepository(db).GetById(ali.Id)!.Balance);
    }

    [Fact]
    public void Loose_kilos_of_a_product_without_a_loose_price_sell_at_the_bags_rate_per_kilo()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        (Product product, ProductBatch batch) = AddUreaBags(db);
        decimal kgPerBag = ParchoonPolicy.ResolveKgPerBag(product.BagWeightKg, batch.PackSize)!.Value;

        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.Cart.AddLoose(product, 25m, kgPerBag, batch.Id, batch.BatchNumber, batch.PackSize, batch.UnitType, batch.Quantity);
        Sale sale = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;

        // With no loose price, 25 kg is priced at 150 / 50 kg = 3 per kg, and 25 × 3 = 75.
        Assert.Equal(75m, sale.Total);
    }
    [Fact]
    public void Removing_or_retyping_the_loose_line_leaves_the_bagged_line_of_the_same_batch_alone()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        (Product product, ProductBatch batch) = AddUreaBags(db);

        // As TillAdd places them: one full bag, then 25 kg loose from the same batch.
        var till = new PosTill();
        till.Open(null);
        // Placed with no kg arguments, this is one whole bag. The next call adds 25 kg of a 50 kg
        // bag as a separate loose line of the same batch.
        TillStock.Place(till.Cart, product, batch, batch.Quantity);
        TillStock.Place(till.Cart, product, batch, batch.Quantity, 25m, 50m);
        // Both lines share product and batch, so they are told apart only by IsLoose.
        CartLine Loose() => till.Cart.State.Items.Single(i => i.IsLoose);
        CartLine Bag() => till.Cart.State.Items.Single(i => !i.IsLoose);

        // The kg typed on the loose line, as the row's field takes it.
        till.TypeQuantity(Loose(), "10");
        // 10 kg typed on the loose line is stored as 10 / 50 = 0.2 bag, and the bag line stays at
        // 1.
        Assert.Equal((1m, 0.2m), (Bag().Quantity, Loose().Quantity));

        // As PosViewModel.RemoveLine takes the loose line off.
        till.Cart.RemoveItem(Loose().ProductId, Loose().BatchId, Loose().IsLoose);
        Assert.Equal(1m, Assert.Single(till.Cart.State.Items).Quantity);
    }
}
