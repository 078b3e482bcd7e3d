/*
 * Covers three ways goods or value come back after a sale: a return against a cash invoice through
 * ReturnService's dialog, an open return with no invoice through OpenReturnService, and a credit
 * note on a customer's bill through BillAdjustmentService, followed by its cancellation. Each test
 * starts from a fresh shop with one product of 10 units at 150 and checks stock, totals and
 * balances by reading them back through repositories.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Adjustments;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.OpenReturns;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Tests.Data;
using static QuavaRix.Tests.Domain.SellingTests;

namespace QuavaRix.Tests.Domain;

public sealed class SellingReturnsTests
{
    /// <summary>
    /// Rings up a walk-in cash sale of the given quantity through PosTill and SaleService, the way
    /// the counter does, and returns the stored sale. No customer is selected, and
    /// CheckoutAnswers.None is passed to the checkout.
    /// </summary>
    internal static Sale CashSale(AgroDatabase db, long productId, decimal quantity)
    {
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, quantity);
        return new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;
    }

    [Fact]
    public void A_sale_return_refunds_cash_and_puts_the_goods_back()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        Sale sale = CashSale(db, urea, 3m);

        // As ReturnsBackend.Open and .Record from Sale History.
        var service = new ReturnService(db);
        ReturnDialog dialog = service.OpenDialog(Admin, Permissions.BuiltIn, ReturnEntryPoint.SaleHistory, ReturnBook.Retail, sale.Id)!;
        // The quantity is typed as text, as in the dialog's field, against the first line's item
        // id.
        dialog.TypeQuantity(dialog.Lines[0].Item.Id, "1");
        dialog.SelectRefundMode(RefundModes.Cash);
        dialog.Reason = "Torn bag";
        SaleReturn recorded = service.Record(Admin, Permissions.BuiltIn, ReturnEntryPoint.SaleHistory, dialog, null, true);

        Assert.Equal(150m, recorded.Total);
        Assert.Equal(RefundModes.Cash, recorded.RefundMode);
        // Stock goes from 10, less 3 sold, plus 1 returned, to 8, and the refund total is 1 × 150.
        Assert.Equal(8m, new ProductRepository(db).GetById(urea)!.Quantity);
        // Reopening the dialog shows what can still be returned: 3 sold less 1 returned leaves 2.
        ReturnDialog again = service.OpenDialog(Admin, Permissions.BuiltIn, ReturnEntryPoint.SaleHistory, ReturnBook.Retail, sale.Id)!;
        Assert.Equal(2m, again.Lines[0].Remaining);
    }

    [Fact]
    public void An_open_return_without_an_invoice_puts_the_goods_back_and_refunds_cash()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);

        // As ReturnsBackend.OpenReturnCalls: the product picked, its rate, then Record.
        var service = new OpenReturnService(db, OpenReturnBook.Retail);
        // The rate offered for the picked product becomes the line's rate, so two units come to 2
        // × 150 = 300.
        ReturnProduct picked = service.Product(Admin, Permissions.BuiltIn, null, urea)!;
        // With no customer, DefaultMode gives the cash mode asserted below, and Restock puts the
        // two units back into stock: 10 + 2 = 12.
        var draft = new OpenReturnDraft(null, [new OpenReturnLineDraft(urea, 2m, picked.Rate.Rate) { ProductName = "Urea 50kg" }],
            OpenReturnRules.DefaultMode(null), Restock: true, Reason: "Came back from the field");
        OpenReturn recorded = service.Record(Admin, Permissions.BuiltIn, draft);

        Assert.Equal(300m, recorded.Total);
        Assert.Equal("Cash", recorded.Mode);
        Assert.Equal(12m, new ProductRepository(db).GetById(urea)!.Quantity);
        Assert.Equal(recorded.Uuid, Assert.Single(service.List(Admin, Permissions.BuiltIn)).Uuid);
    }

    [Fact]
    public void A_credit_note_on_a_posted_bill_lowers_the_bill_and_the_khata_and_its_cancellation_puts_them_back()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        Customer ali = AddCustomer(db, "Ali Raza");
        // The sale goes to a selected customer with nothing typed as paid, so the whole bill of 2
        // × 150 = 300 stays owed on both the bill and the customer's balance.
        var till = new PosTill();
        till.Open(null);
        till.SelectCustomer(ali);
        till.Cart.AddProduct(new ProductRepository(db).GetById(urea)!, 2m);
        Sale sale = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;

        // As ReturnsBackend.OpenAdjustment and .RecordAdjustment: the rate cut from 150 to 140.
        var service = new BillAdjustmentService(db);
        AdjustableBill bill = service.Open(Admin, Permissions.BuiltIn, sale.Id, false)!;
        SaleItem item = bill.Bill.Items[0];
        // Each line carries the old price of 150 and the agreed 140, so the difference is 2 × (140
        // − 150) = −20.
        var draft = new BillAdjustmentDraft(sale.Id,
            [new AdjustmentLine(item.Id, item.ProductName, item.Quantity, item.UnitType, item.SalePrice, 140m)],
            0m, BillAdjustmentRules.DefaultMode(bill.Figures), "Rate agreed at 140") { Book = AdjustmentBooks.Retail };
        BillAdjustment note = service.Record(Admin, Permissions.BuiltIn, draft);

        Assert.Equal(-20m, note.Amount);
        Assert.Equal("Credit Note", note.Title);
        // The −20 note brings both the customer's balance and the bill's balance from 300 to 280,
        // and the reopened bill's worth matches.
        Assert.Equal(280m, new CustomerRepository(db).GetById(ali.Id)!.Balance);
        Assert.Equal(280m, new SaleRepository(db).GetById(sale.Id)!.Balance);
        Assert.Equal(280m, service.Open(Admin, Permissions.BuiltIn, sale.Id, false)!.Figures.Worth);

        // Cancelling returns a reversing entry of +20, and both balances go back to 300.
        BillAdjustment reverse = service.Cancel(Admin, Permissions.BuiltIn, note.Uuid, "Wrong rate");
        Assert.Equal(20m, reverse.Amount);
        Assert.Equal(300m, new CustomerRepository(db).GetById(ali.Id)!.Balance);
        Assert.Equal(300m, new SaleRepository(db).GetById(sale.Id)!.Balance);
    }
}
