/*
 * Walks one supplier purchase through its life with PurchaseService and the return, payment and
 * note services, checking the product's stock and the supplier's balance after each step. The
 * steps depend on their order: the return reads the returnable lines of the delivered purchase,
 * and each balance assertion carries forward the one before it.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using QuavaRix.Tests.Data;
using static QuavaRix.Tests.Domain.SellingTests;

namespace QuavaRix.Tests.Domain;

public sealed class SellingPurchaseTests
{
    [Fact]
    public void A_purchase_booked_then_delivered_a_return_a_payment_and_a_note_move_stock_and_the_supplier_khata()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long urea = AddProduct(db, "Urea 50kg", 150m, 10m);
        var actor = new PartyActor(Admin, Permissions.BuiltIn);
        var suppliers = new SupplierRepository(db);
        long fauji = suppliers.Insert(actor, new SupplierForm("Fauji Fertilizer"));
        var purchases = new PurchaseService(db);

        // As PurchasesBackend.Record: an advance booking of 20 bags at 120 - owed now, stock on delivery.
        PurchaseRecorded recorded = purchases.Record(actor, new PurchaseForm(fauji, PurchaseType.AdvanceBooking, db.Clock.LocalNow,
            [new PurchaseFormLine(urea, "Urea 50kg", Quantity: 20m, UnitType: "Bag", Price: 120m)]));
        // An advance booking leaves stock at the opening 10, yet the supplier is already owed 20 ×
        // 120 = 2400.
        Assert.Equal(10m, new ProductRepository(db).GetById(urea)!.Quantity);
        Assert.Equal(2400m, suppliers.GetById(fauji)!.Balance);

        Assert.True(purchases.ConfirmDelivery(actor, recorded.PurchaseId));
        Assert.True(new PurchaseRepository(db).GetById(recorded.PurchaseId)!.IsCompleted);
        // Confirming delivery marks the purchase completed and adds the booked 20 bags: 10 + 20 =
        // 30.
        Assert.Equal(30m, new ProductRepository(db).GetById(urea)!.Quantity);

        // As PurchasesBackend.RecordReturn: five bags back to the supplier.
        var returns = new PurchaseReturnService(db);
        ReturnableLine line = Assert.Single(returns.Returnable(recorded.PurchaseId)!);
        // Quantities to return are keyed by the returnable line's item id, and the single line
        // here gets 5.
        returns.Record(actor, recorded.PurchaseId, new Dictionary<long, decimal> { [line.Item.Id] = 5m }, "Torn bags");
        Assert.Equal(25m, new ProductRepository(db).GetById(urea)!.Quantity);
        // Five bags at the line price of 120 take 600 off the 2400 owed, and stock drops from 30
        // to 25.
        Assert.Equal(1800m, suppliers.GetById(fauji)!.Balance);

        // As SuppliersBackend.Pay and .AddNote: 1000 paid in cash, then a 300 credit note from the supplier.
        long? cash = db.Read(s => AccountPosting.ResolveAccount(s, null, "Cash"));
        new SupplierPaymentService(db).Pay(actor, fauji, 1000m, "Part payment", db.Clock.LocalNow, "Cash", cash);
        // 1800 less the 1000 paid leaves 800 still owed.
        Assert.Equal(800m, suppliers.GetById(fauji)!.Balance);
        long noteId = new SupplierNoteService(db).Add(actor, new SupplierNoteForm(fauji, IsCredit: true, 300m, db.Clock.LocalNow, Reason: "Rate difference"));
        // A credit note of 300 from the supplier lowers the payable further: 800 − 300 = 500.
        Assert.Equal(500m, suppliers.GetById(fauji)!.Balance);
        Assert.Equal(noteId, Assert.Single(new SupplierNoteService(db).For(fauji)).Id);
    }
}
