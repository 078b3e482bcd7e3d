/*
 * Builds stock, sales, daily-register and ledger exports with ExcelExports from data entered
 * through the real services. Each workbook is saved to the shop's folder and read back with
 * XlsxReader, so the assertions see what lands on disk rather than the in-memory workbook. Cells
 * are compared as text at fixed row and column positions, while Row finds a labelled summary row
 * wherever it falls.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.DailyRegister;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Interop.Export;
using QuavaRix.Interop.Xlsx;
using QuavaRix.Tests.Data;
using QuavaRix.Tests.Domain;

namespace QuavaRix.Tests.Interop;

/// <summary>The Excel exports as the export buttons build and save them, read back off disk.</summary>
public sealed class ExcelExportTests
{
    [Fact]
    public void Stock_sales_and_the_daily_register_export_the_days_trade_with_their_totals()
    {
        using var shop = TestShop.Create();
        var db = shop.Open();
        // A name that starts like a formula must come back as the same text.
        long productId = new ProductService(new ProductRepository(db)).Create(SellingTests.Admin, Permissions.BuiltIn,
            new ProductDraft { Name = "=1+2 Spray", SalePrice = 150m, CreditPrice = 150m, PurchasePrice = 120m, OpeningQuantity = 10m });
        var customerId = new CustomerRepository(db).Insert(ExcelImportTests.Actor, new CustomerForm("Ghulam Rasool"));
        // A bill of 450 with 200 paid at the counter: a sale payment in the day's register.
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Partial");
        till.SelectCustomer(new CustomerRepository(db).GetById(customerId)!);
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, 3m);
        // With 200 typed as paid on the 450 bill (3 × 150), 250 is left owed, and the sales sheet
        // shows all three figures.
        till.TypePaid("200");
        Assert.True(new SaleService(db).Checkout(SellingTests.Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Completed);
        var now = db.Clock.LocalNow;
        // The exports cover the span from midnight today up to now, which takes in the sale just
        // made.
        var today = DateOnly.FromDateTime(now);

        var stock = SaveAndRead(shop, ExcelExports.StockReport(new ProductRepository(db).GetAll(), now));
        // Row 0 is the header, row 1 the single product and row 2 the total.
        var product = stock.Rows[1];
        Assert.Equal(new TextValue("=1+2 Spray"), product[1].Value);
        // The name comes back as text rather than being evaluated as a formula, and the cell
        // carries a quote prefix so a spreadsheet shows it literally.
        Assert.True(product[1].Look.QuotePrefix);
        // After 3 of the 10 are sold the stock total is 7, and 7 × 120 at the purchase price gives
        // 840.
        Assert.Equal(["TOTAL", "7", "840"], Texts(stock.Rows[2], 0, 4, 8));

        var sales = new SaleRepository(db).GetAll(today.ToDateTime(default), now, null, null, SaleScope.Both);
        var salesSheet = SaveAndRead(shop, ExcelExports.Sales(sales, today.ToDateTime(default), now));
        // The sale's row shows the 450 bill, 200 paid and 250 balance, and the total row repeats
        // these with a count of sales.
        Assert.Equal(["1", "Ghulam Rasool", "Partial", "1", "450", "200", "250"], Texts(salesSheet.Rows[1], 0, 4, 5, 6, 10, 11, 12));
        Assert.Equal(["TOTAL", "1 sales", "450", "200", "250"], Texts(salesSheet.Rows[2], 0, 4, 10, 11, 12));

        var day = new DailyRegisterService(db).Load(SellingTests.Admin, Permissions.BuiltIn, today, today);
        var register = SaveAndRead(shop, ExcelExports.DailyRegister(DailyRegisterRules.Title(RegisterTab.Received),
            today.ToDateTime(default), today.ToDateTime(default), day.Entries(RegisterTab.Received), day.Cheques,
            new SettingsRepository(db).GetAll(), now));
        Assert.Equal(["Money Received"], Texts(register.Rows[1], 0));
        Assert.Equal(["Entries", "1"], Texts(register.Rows[3], 0, 1));
        // Row 7 is the register's entry, which pairs the customer with the bill of 450 and the 200
        // received.
        Assert.Equal(["Ghulam Rasool", "450", "200"], Texts(register.Rows[7], 5, 14, 15));
    }

    [Fact]
    public void Customer_supplier_and_shop_ledgers_export_their_balances_and_entries()
    {
        using var shop = TestShop.Create();
        var db = shop.Open();
        var customerId = new CustomerRepository(db).Insert(ExcelImportTests.Actor, new CustomerForm("Ghulam Rasool", OpeningBalance: 500m));
        var supplierId = new SupplierRepository(db).Insert(ExcelImportTests.Actor, new SupplierForm("Engro Fertilizers", OpeningBalance: 700m));
        var shopId = new ShopRepository(db).Insert(ExcelImportTests.Actor, new ShopForm("Madina Traders", OpeningBalance: 300m));
        var settings = new SettingsRepository(db).GetAll();
        var now = db.Clock.LocalNow;

        // Each party is created with only an opening balance, so the last row of each sheet is the
        // opening entry.
        var customer = db.Read(s => LedgerStatements.Customer(s, customerId))!;
        var customerSheet = SaveAndRead(shop, ExcelExports.CustomerLedger(customer.Customer,
            StatementExportData.Entries(customer.Lines), settings, now,
            StatementExportData.Totals(customer.Totals), StatementExportData.ItemsBySale(customer.Lines)));
        Assert.Equal(["Outstanding (Rs.)", "500"], Row(customerSheet, "Outstanding (Rs.)", 2));
        // The opening 500 shows as a debit with no credit and a running balance of 500 DR.
        Assert.Equal(["OpeningBalance", "500", "", "500", "DR"], Texts(customerSheet.Rows[^1], 1, 5, 6, 7, 8));

        var supplier = db.Read(s => LedgerStatements.Supplier(s, supplierId))!;
        var supplierSheet = SaveAndRead(shop, ExcelExports.SupplierLedger(supplier.Supplier,
            StatementExportData.Entries(supplier.Lines), settings, now,
            StatementExportData.Totals(supplier.Totals), new PurchaseRepository(db).ItemsForSupplier(supplierId)));
        Assert.Equal(["Payable (Rs.)", "700"], Row(supplierSheet, "Payable (Rs.)", 2));
        Assert.Equal("700", Texts(supplierSheet.Rows[^1], 7).Single());

        var khata = db.Read(s => LedgerStatements.Shop(s, shopId))!;
        var khataSheet = SaveAndRead(shop, ExcelExports.ShopKhata(khata.Shop,
            StatementExportData.Entries(khata.Lines), settings, now));
        // The shop's opening balance of 300 is labelled as receivable from the shop.
        Assert.Equal(["Balance (Rs.)", "300", "Receivable from shop"], Row(khataSheet, "Balance (Rs.)", 3));
        Assert.Equal(["300", "", "300", "DR"], Texts(khataSheet.Rows[^1], 4, 5, 6, 7));
    }

    /// <summary>As the export button does: saved under the export's own name, then read back off disk.</summary>
    private static ReadSheet SaveAndRead(TestShop shop, ExcelExport export)
    {
        // ExcelFiles.Save returns the path it wrote, and that is the path read back.
        var path = ExcelFiles.Save(export.Workbook, Path.Combine(shop.Folder, export.FileName));
        // Assert.Single also checks that each export holds exactly one sheet.
        return Assert.Single(XlsxReader.Read(File.ReadAllBytes(path), XlsxLimits.Default));
    }

    /// <summary>
    /// Columns past the end of a row and null cells read as empty strings, so short rows still
    /// compare position by position.
    /// </summary>
    private static string[] Texts(IReadOnlyList<ReadCell> row, params int[] columns) =>
        columns.Select(c => c < row.Count ? row[c]?.Value.ToString() ?? string.Empty : string.Empty).ToArray();

    /// <summary>
    /// Single fails the test if the label is missing or appears in the first cell of more than one
    /// row.
    /// </summary>
    private static string[] Row(ReadSheet sheet, string label, int width) =>
        Texts(sheet.Rows.Single(r => r.Count > 0 && r[0]?.Value.ToString() == label), Enumerable.Range(0, width).ToArray());
}
