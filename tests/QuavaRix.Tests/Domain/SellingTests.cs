using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Sales;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

public sealed class SellingTests
{
    /// <summary>The seeded Admin, as the desktop hands a signed-in user to the Domain.</summary>
    internal static readonly UserAccount Admin = new(1, "Admin", "admin", "Admin", true, null, string.Empty);

    [Fact]
    public void A_cash_sale_at_the_till_takes_stock_and_the_next_invoice_number()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long productId = new ProductService(new ProductRepository(db)).Create(Admin, Permissions.BuiltIn,
            new ProductDraft { Name = "Urea 50kg", SalePrice = 150m, PurchasePrice = 120m, OpeningQuantity = 10m });
        string before = db.Read(s => InvoiceNumbering.PeekRetail(s).Number);

        // As PosBackend.Checkout is reached from the till: a cash bill of three, paid in full.
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, 3m);
        till.TypePaid("450");
        CheckoutResult result = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None);

        Assert.True(result.Completed);
        Assert.Equal(before, result.Sale!.InvoiceNumber);
        Assert.Equal(450m, result.Sale.Total);
        Assert.Equal(7m, new ProductRepository(db).GetById(productId)!.Quantity);
        Assert.NotEqual(before, db.Read(s => InvoiceNumbering.PeekRetail(s).Number));
        Assert.True(till.Cart.State.IsEmpty);
    }
}
