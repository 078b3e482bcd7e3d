/*
 * Tests of customers, suppliers and shops and their ledgers, each run on a fresh temporary shop. A
 * shop chosen on the purchase form gets a linked supplier, which is created once and then reused.
 * With permanent delete switched on, a customer with no history can be removed, but only when the
 * name is typed back as confirmation. Statements list each line with its running balance, and an
 * expense from the Payments screen takes free-text input.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Parties.Delete;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Settings;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

/// <summary>Customers, suppliers and shops, and their khatas, as KhataBackend, SuppliersBackend,
/// WholesaleBackend and the purchase form call the Domain.</summary>
public sealed class MoneyPartiesTests
{
    private static readonly PartyActor Actor = new(SellingTests.Admin, Permissions.BuiltIn);

    [Fact]
    public void A_shop_bought_from_is_linked_to_a_new_supplier_and_an_unused_customer_is_deleted_for_good()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long customerId = new CustomerRepository(db).Insert(Actor, new CustomerForm("Test Entry"), CustomerEntryPoint.PartiesScreen);
        // The shop's opening balance of 1200 is used below to check the sign of the linked
        // supplier's balance.
        long shopId = new ShopRepository(db).Insert(Actor, new ShopForm("Kissan Store", "Bilal", OpeningBalance: 1200m));

        // The purchase form picks a shop to buy from (PurchasesBackend.SupplierForShop).
        Supplier linked = new PurchaseService(db).SupplierForShop(Actor, shopId)!;
        Assert.Equal("Kissan Store", linked.CompanyName);
        // The shop's 1200 comes through on the linked supplier with its sign flipped, as −1200.
        Assert.Equal(-1200m, linked.Balance);
        Assert.Equal(linked.Id, new ShopRepository(db).GetById(shopId)!.LinkedSupplierId);
        // A second call returns the same supplier id, so the link is reused rather than a second
        // supplier being made.
        Assert.Equal(linked.Id, new PurchaseService(db).SupplierForShop(Actor, shopId)!.Id);

        // Settings -> Modules switches permanent delete on; the Delete Contact dialog then removes the customer.
        new SettingsRepository(db).SetAll(new Dictionary<string, string> { ["permanent_delete_enabled"] = "true" }, SellingTests.Admin.Id);
        Assert.True(PartyDeleteRules.ShowsButton(new SettingsRepository(db).Load(), SellingTests.Admin, Permissions.BuiltIn));
        PartyDeletePreview preview = new PartyDeleteService(db).Preview(SellingTests.Admin, Permissions.BuiltIn, PartyKinds.Customer, customerId);
        // The customer has no bills or payments, so the preview reports no history.
        Assert.False(preview.HasHistory);
        // The confirmation "Test" does not match the customer's name "Test Entry" and is refused.
        Assert.Throws<DomainException>(() =>
            new PartyDeleteService(db).Delete(SellingTests.Admin, Permissions.BuiltIn, PartyKinds.Customer, customerId, "Test"));
        // "test entry" is accepted even though its case differs from "Test Entry", so the name is
        // compared ignoring case.
        Assert.NotNull(new PartyDeleteService(db).Delete(SellingTests.Admin, Permissions.BuiltIn, PartyKinds.Customer, customerId, "test entry"));
        Assert.Null(new CustomerRepository(db).GetById(customerId));
    }

    [Fact]
    public void Money_received_from_a_customer_and_paid_to_a_supplier_runs_down_both_khatas()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long customerId = new CustomerRepository(db).Insert(Actor, new CustomerForm("Ali Raza", OpeningBalance: 1000m), CustomerEntryPoint.PartiesScreen);
        long supplierId = new SupplierRepository(db).Insert(Actor, new SupplierForm("Fauji Fertilizer", OpeningBalance: 5000m));

        new RecoveryService(db).Collect(SellingTests.Admin, Permissions.BuiltIn,
            new CollectInput(customerId, 400m, "Part payment", "Cash", PreviousDue: 1000m), RecoveryEntryPoint.Khata);
        // KhataBackend.PaySupplier, from the Payments screen.
        new SupplierPaymentService(db).PayFromPaymentsScreen(Actor, supplierId, 2000m, "", db.Clock.LocalNow, "Cash", null);

        CustomerStatement customer = db.Read(s => LedgerStatements.Customer(s, customerId))!;
        // Newest first, each line with the balance after it.
        Assert.Equal([600m, 1000m], customer.Lines.Select(l => l.Balance));
        Assert.Equal(600m, customer.Outstanding);
        SupplierStatement supplier = db.Read(s => LedgerStatements.Supplier(s, supplierId))!;
        // 5000 − 2000 paid = 3000, again newest first, with the payment as the top line.
        Assert.Equal([3000m, 5000m], supplier.Lines.Select(l => l.Balance));
        Assert.Equal(3000m, supplier.Payable);
        Assert.Equal("Payment made", supplier.Lines[0].Entry.Description);
    }

    [Fact]
    public void An_expense_from_the_Payments_screen_takes_a_free_text_category()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        // KhataBackend.RecordExpense, from the Payments screen's "What for?" box with no note.
        Expense written = new ExpenseService(db).Record(SellingTests.Admin, Permissions.BuiltIn,
            new ExpenseInput("  Tea for the labourers ", "", 150m, "Cash", db.Clock.LocalNow), ExpenseEntryPoint.PaymentsScreen);
        // The category is trimmed of its spaces, and the empty note is replaced by that trimmed
        // category as the description.
        Assert.Equal(("Tea for the labourers", "Tea for the labourers", 150m), (written.Category, written.Description, written.Amount));
    }
}
