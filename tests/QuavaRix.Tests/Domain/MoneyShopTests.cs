/*
 * Tests of the shop's settings, the data reset, the data health checks, the WhatsApp outbox and
 * Urdu names, each run on a fresh temporary shop. TillSale and Urea are shared helpers, and the
 * reports tests use them too. Urea gives a product priced at 150 to sell and 120 to buy. TillSale
 * rings it up through the same till and checkout path the point of sale uses, either as cash paid
 * in full or on credit to a customer. SupportAnswer stands in for the support desk so a reset can
 * be authorised with a known code.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.DataHealth.Bank;
using QuavaRix.Domain.DataHealth.Khata;
using QuavaRix.Domain.DataHealth.Stock;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Maintenance;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Urdu;
using QuavaRix.Domain.WhatsApp;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Domain;

/// <summary>The shop's settings and module switches, the data reset, the data health checks, the
/// WhatsApp outbox and the Urdu names, as the Settings pages, SystemBackend and AppDatabase use them.</summary>
public sealed class MoneyShopTests
{
    private static readonly UserAccount Admin = SellingTests.Admin;

    /// <summary>The support desk's answer to the wipe request code (SystemBackend's WipeCodes lives in the desktop).</summary>
    private sealed class SupportAnswer : IWipeCodeAuthority
    {
        /// <summary>
        /// A fixed request code; the reset test never reads it.
        /// </summary>
        public string RequestCode() => "REQ-1";

        /// <summary>
        /// Only the exact text "OK-1" is accepted; null or any other code fails.
        /// </summary>
        public bool Verify(string? entered) => entered == "OK-1";
    }

    /// <summary>A bill at the till (PosBackend.Checkout): cash and paid in full, or on credit to a customer.</summary>
    internal static long TillSale(AgroDatabase db, long productId, decimal quantity, Customer? customer = null)
    {
        var till = new PosTill();
        till.Open(null);
        // Without a customer the bill is a cash sale, and with one it is a credit sale to that
        // customer.
        till.SwitchSaleType(customer is null ? "Cash" : "Credit");
        if (customer is not null) till.SelectCustomer(customer);
        // Throws if the product id does not exist, because of the null-forgiving operator on
        // GetById.
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, quantity);
        // Only a cash bill types an amount paid: quantity × 150, which is Urea's sale price,
        // written with the invariant culture so the decimal point is always a dot. For example, 2
        // bags give "300".
        if (customer is null) till.TypePaid((quantity * 150m).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // CheckoutAnswers.None is passed, and the id of the sale that checkout creates is
        // returned.
        return new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!.Id;
    }

    /// <summary>
    /// The opening quantity of 10 leaves enough stock for the 2 or 3 bags the tests sell.
    /// </summary>
    internal static long Urea(AgroDatabase db) => new ProductService(new ProductRepository(db)).Create(Admin, Permissions.BuiltIn,
        new ProductDraft { Name = "Urea 50kg", SalePrice = 150m, PurchasePrice = 120m, OpeningQuantity = 10m });

    [Fact]
    public void Settings_and_module_switches_are_saved_and_read_back()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        var settings = new SettingsRepository(db);
        // The counter as read when the page opens; it is later passed as both the current value
        // and the value at load, so nothing counts as changed.
        string seqAtLoad = settings.Get("invoice_next_seq");

        // The Settings page's save: trimmed fields, the invoice counter dropped when nobody changed it.
        var toSave = SettingsForm.ToSave(
            [("shop_name", "Kissan Traders"), ("currency_symbol", "PKR"), ("invoice_next_seq", seqAtLoad),
             ("wholesale_enabled", "true"), ("cheque_enabled", "true"), ("party_settlements_enabled", "false")],
            settings.Get("invoice_next_seq"), seqAtLoad);
        // Whatever ToSave kept is written in a single SetAll call, attributed to the admin.
        settings.SetAll(toSave, Admin.Id);

        // The settings are read through a fresh Open, which shows the values were saved to the
        // shop's file.
        ShopSettings read = new SettingsRepository(shop.Open()).Load();
        Assert.Equal(("Kissan Traders", "PKR"), (read.ShopName, read.CurrencySymbol));
        Assert.True(read.WholesaleEnabled && read.ChequeEnabled);
        Assert.False(read.PartySettlementsEnabled);
        Assert.True(new ChequeService(db).IsEnabled());
    }

    [Fact]
    public void A_transactions_only_reset_clears_the_bills_and_khata_but_keeps_the_parties_and_products()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        long productId = Urea(db);
        long customerId = new CustomerRepository(db).Insert(new PartyActor(Admin, Permissions.BuiltIn),
            new CustomerForm("Ali Raza", OpeningBalance: 1000m), CustomerEntryPoint.PartiesScreen);
        TillSale(db, productId, 2m);
        new RecoveryService(db).Collect(Admin, Permissions.BuiltIn, new CollectInput(customerId, 400m, "", "Cash"), RecoveryEntryPoint.Khata);
        new SettingsRepository(db).Set("shop_name", "Kissan Traders");
        // The backup delegate copies the database file here and returns this path, which the
        // outcome is expected to report back.
        string backup = Path.Combine(shop.Folder, "before-reset.db");
        var reset = new DataResetService(db, new SupportAnswer(),
            new DelegateResetBackup(() => { File.Copy(shop.DatabasePath, backup); return backup; }),
            machine: null!); // only a factory reset clears this PC's activation

        // The shop name typed as confirmation must match the saved "Kissan Traders"; "Other Shop"
        // is refused even with the right code.
        Assert.Throws<DomainException>(() => reset.Run(Admin, Permissions.BuiltIn, ResetScope.SalesOnly, "OK-1", "Other Shop"));
        // The lowercase "kissan traders" is accepted, so the name check ignores case.
        ResetOutcome outcome = reset.Run(Admin, Permissions.BuiltIn, ResetScope.SalesOnly, "OK-1", "kissan traders");

        Assert.Equal(backup, outcome.BackupPath);
        Assert.True(File.Exists(backup));
        ResetPreview after = reset.Preview();
        // Sales are emptied, while the one product and the one customer remain.
        Assert.Equal((0, 1, 1), (after.Sales, after.Products, after.Parties));
        Assert.Equal(1, after.LedgerRows);
        // The 400 collection is gone and the 1000 opening balance remains, so the one remaining
        // ledger row is that opening balance.
        Assert.Equal(1000m, new CustomerRepository(db).GetById(customerId)!.Balance);
        // The settings survive a sales-only reset.
        Assert.Equal("Kissan Traders", new SettingsRepository(db).Get("shop_name"));
    }

    [Fact]
    public void The_data_health_checks_find_a_fault_planted_in_bank_khata_and_stock_data()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        // Posting to accounts is switched on before the bank-paid expense below, which is the one
        // the bank check later traces.
        new SettingsRepository(db).Set("auto_post_to_accounts", "true");
        long hbl = new BankService(db).CreateAccount(Admin, Permissions.BuiltIn, new BankAccountInput(AccountType.Bank, "HBL", "Kissan Traders", OpeningBalance: 5000m)).Id;
        new CustomerRepository(db).Insert(new PartyActor(Admin, Permissions.BuiltIn), new CustomerForm("Ali Raza", OpeningBalance: 1000m), CustomerEntryPoint.PartiesScreen);
        TillSale(db, Urea(db), 2m);
        // Rent is paid by bank transfer from HBL, so deleting the expense later leaves its bank
        // entry behind.
        new ExpenseService(db).Record(Admin, Permissions.BuiltIn,
            new ExpenseInput(ExpenseCategories.Rent, "Shop rent", 700m, "Bank Transfer", db.Clock.LocalNow, hbl), ExpenseEntryPoint.PageAdd);

        // As DataCheckPage runs them: every area, one row per check.
        int Found() => KhataChecks.RunAll(db).Sum(r => r.Count) + StockChecks.Run(db).Sum(r => r.Count) + BankChecks.RunAll(db).Sum(r => r.Count);
        // With nothing planted yet, every check across all three areas finds zero.
        Assert.Equal(0, Found());

        // The old bugs' traces: an opening balance with no khata line, a bill with no stock history, a deleted expense's bank entry.
        db.Write(s =>
        {
            // Each of these three deletes plants exactly one fault, one per area.
            s.Execute("DELETE FROM ledgers WHERE entity_type = 'customer' AND transaction_type = 'OpeningBalance'");
            s.Execute("DELETE FROM stock_movements WHERE reference_type = 'sale'");
            s.Execute("DELETE FROM expenses");
        });

        Assert.Equal(1, KhataChecks.RunAll(db).Single(r => r.CheckId == new OpeningBalanceWithoutRow().Id).Count);
        Assert.Equal(1, StockChecks.Run(db).Single(r => r.Bug == new BillsWithoutStockHistoryCheck().Bug).Count);
        Assert.Equal(1, BankChecks.RunAll(db).Single(r => r.BugId == new ExpenseEntriesLeftBehind().BugId).Count);
        // The three single faults add up to 3 across the areas, so no other check was set off by
        // them.
        Assert.Equal(3, Found());
    }

    [Fact]
    public void A_credit_bill_queues_a_whatsapp_message_and_urdu_names_are_stored_and_read()
    {
        using var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        // AppDatabase wires the enqueuer onto every open shop; Settings -> WhatsApp switches it on.
        db.OutboxObserver = new WhatsAppEnqueuer();
        // Reads the current rules and writes them back with Enabled set to true, leaving the other
        // rules as they were.
        WhatsAppRules.Write(db, WhatsAppRules.Read(db) with { Enabled = true });
        var actor = new PartyActor(Admin, Permissions.BuiltIn);
        long customerId = new CustomerRepository(db).Insert(actor, new CustomerForm("Ali Raza", Phone: "0300-1234567"), CustomerEntryPoint.PartiesScreen);

        // A credit bill for 2 bags at 150 to the customer with a phone number: 300.
        long saleId = TillSale(db, Urea(db), 2m, new CustomerRepository(db).GetById(customerId));

        WhatsAppMessage queued = Assert.Single(new WhatsAppOutbox(db).Queued());
        // The message carries the event "sale", the sale's id, the customer's name and the 300
        // amount.
        Assert.Equal(("sale", saleId, "Ali Raza", 300m), (queued.Event, queued.DocId!.Value, queued.ToName, queued.Amount!.Value));

        // Both a customer name and a product name are saved in one call, each tagged with its
        // kind.
        new UrduNamesService(db).SaveTyped(actor, [(UrduNameKind.Customer, "Ali Raza", "علی رضا"), (UrduNameKind.Product, "Urea 50kg", "یوریا")]);
        UrduName ali = new UrduNamesService(db).All().Single(n => n.Kind == UrduNameKind.Customer && n.English == "Ali Raza");
        Assert.Equal("علی رضا", ali.Urdu);
        // Lookup returns a dictionary keyed by UrduNames.KeyOf(kind, English name), so the same
        // pair finds the saved Urdu text.
        Assert.Equal("یوریا", db.Read(UrduNames.Lookup)[UrduNames.KeyOf(UrduNameKind.Product, "Urea 50kg")]);
    }
}
