/*
 * Exercises ImportService end to end on real .xlsx bytes: first a saved template, then
 * shopkeeper-style workbooks built with Workbook, each previewed row by row and then committed.
 * The preview marks rows as new, duplicate or error and gathers issues and warnings. The commit
 * refuses previews that have file errors or undecided duplicates, writes the good rows, and leaves
 * an ImportCompleted entry in the sync outbox, which Events reads back.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Interop.Export;
using QuavaRix.Interop.Import;
using QuavaRix.Interop.Xlsx;
using QuavaRix.Tests.Data;
using QuavaRix.Tests.Domain;

namespace QuavaRix.Tests.Interop;

/// <summary>The Excel import, as ImportViewModel drives it: template out, a workbook in, preview, commit.</summary>
public sealed class ExcelImportTests
{
    /// <summary>
    /// A shared actor for inserting parties directly; ExcelExportTests uses it too.
    /// </summary>
    internal static readonly PartyActor Actor = new(SellingTests.Admin, Permissions.BuiltIn);

    [Fact]
    public void The_product_template_is_saved_as_xlsx_and_reads_back_with_its_columns_and_no_rows_to_import()
    {
        using var shop = TestShop.Create();
        var import = new ImportService(shop.Open());

        var (workbook, name) = import.Template(ImportEntity.Product);
        // The template's name is passed to Save without its extension, and Save adds .xlsx back,
        // as the file name assertion shows.
        var path = ExcelFiles.Save(workbook, Path.Combine(shop.Folder, Path.GetFileNameWithoutExtension(name)));
        var bytes = File.ReadAllBytes(path);

        Assert.Equal("QuavaRix_Products_Template.xlsx", Path.GetFileName(path));
        Assert.Equal(ImportEntity.Product.TemplateHeaders(), ExcelSheet.Read(bytes).Headings);
        // The hint row and the EXAMPLE rows are the template's own, never records.
        var preview = import.PreviewProducts(name, bytes);
        Assert.Empty(preview.FileErrors);
        Assert.Empty(preview.Rows);
    }

    [Fact]
    public void Products_from_a_workbook_preview_each_row_with_its_problems_and_commit_the_good_ones_with_an_audit_entry()
    {
        using var shop = TestShop.Create();
        var db = shop.Open();
        var bytes = Workbook(shop, "products.xlsx",
            ["Product Name", "Barcode", "Opening Quantity", "Sale Price", "Purchase Price"],
            ["Urea 50kg", "111", 10L, 4500L, 4200L],
            ["", "222", 1L, 100L, 90L],
            ["DAP", "333", 5L, "abc", 3000L],
            ["Urea again", "111", 2L, 4500L, 4200L]);

        var import = new ImportService(db);
        var preview = import.PreviewProducts("products.xlsx", bytes);

        // Excel row numbers start at 2 because row 1 holds the headings.
        Assert.Equal([2, 3, 4, 5], preview.Rows.Select(r => r.ExcelRow));
        // The unreadable price only raises a warning and leaves row 4 a new record, while the
        // blank name and the barcode 111 reused from row 2 make rows 3 and 5 errors.
        Assert.Equal([RowStatus.NewRecord, RowStatus.Error, RowStatus.NewRecord, RowStatus.Error], preview.Rows.Select(r => r.Status));
        Assert.Equal("Product Name is empty", Assert.Single(preview.Rows[1].Issues).Message);
        Assert.Equal("Sale Price \"abc\" is not a number — using 0", Assert.Single(preview.Rows[2].Warnings).Message);
        Assert.Contains("already used by row 2", preview.Rows[3].Issues.Last().Message);

        var result = import.CommitProducts(SellingTests.Admin, Permissions.BuiltIn, preview);

        // The commit inserts the two new-record rows and counts the two error rows as failed.
        Assert.Equal((2, 0, 0, 2), (result.Inserted, result.Updated, result.Skipped, result.Failed));
        var products = new ProductRepository(db).GetAll();
        Assert.Equal(10m, products.Single(p => p.Name == "Urea 50kg").Quantity);
        // The price that drew the warning is stored as 0, as the warning said.
        Assert.Equal(0m, products.Single(p => p.Name == "DAP").SalePrice);
        var audit = Assert.Single(Events(db, ImportEvents.ImportCompletedEvent));
        // The audit entry's payload is JSON that names the entity and the inserted count.
        Assert.Contains("\"entity\":\"products\"", audit);
        Assert.Contains("\"inserted\":2", audit);
    }

    [Fact]
    public void Customers_and_suppliers_from_a_workbook_update_a_decided_duplicate_and_insert_the_new_rows()
    {
        using var shop = TestShop.Create();
        var db = shop.Open();
        var existing = new CustomerRepository(db).Insert(Actor, new CustomerForm("Ghulam Rasool", Phone: "03001234567"));
        // The first row matches the existing customer despite the dash in its phone, and the third
        // repeats the second's phone with its name in lower case.
        var customers = Workbook(shop, "customers.xlsx",
            ["Name", "Phone", "Village", "Opening Balance"],
            ["Ghulam Rasool", "0300-1234567", "Chak 42 JB", 0L],
            ["Muhammad Akram", "03217654321", "Chak 60 JB", 1500L],
            ["muhammad akram", "03217654321", "", 0L]);
        var suppliers = Workbook(shop, "suppliers.xlsx",
            ["Company Name", "Phone", "Opening Balance"],
            ["Engro Fertilizers", "03007654321", 85000L],
            ["", "03018889999", 0L]);
        var import = new ImportService(db);

        var customerPreview = import.PreviewCustomers("customers.xlsx", customers);
        // Only the lower-case repeat is an error; the first row is a Duplicate that carries the
        // existing customer's id.
        Assert.Equal([RowStatus.Duplicate, RowStatus.NewRecord, RowStatus.Error], customerPreview.Rows.Select(r => r.Status));
        Assert.Equal(existing, customerPreview.Rows[0].ExistingId);
        // Committing while a duplicate has no decision throws, and no import entry is recorded,
        // since the two events counted at the end both come from the later commits.
        Assert.Throws<QuavaRix.Core.DomainException>(() =>
            import.CommitCustomers(SellingTests.Admin, Permissions.BuiltIn, customerPreview));
        // Marking every duplicate for update lets the commit go through: one update, one insert
        // and one failure.
        var customerResult = import.CommitCustomers(SellingTests.Admin, Permissions.BuiltIn,
            customerPreview.WithAllDuplicates(DuplicateAction.Update));
        var supplierResult = import.CommitSuppliers(SellingTests.Admin, Permissions.BuiltIn,
            import.PreviewSuppliers("suppliers.xlsx", suppliers));

        Assert.Equal((1, 1, 1), (customerResult.Inserted, customerResult.Updated, customerResult.Failed));
        Assert.Equal((1, 1), (supplierResult.Inserted, supplierResult.Failed));
        var all = new CustomerRepository(db).GetAll(false);
        // The update writes the workbook's village over the existing customer's record.
        Assert.Equal("Chak 42 JB", all.Single(c => c.Id == existing).Village);
        // The opening balance column becomes the new customer's balance.
        Assert.Equal(1500m, all.Single(c => c.Name == "Muhammad Akram").Balance);
        // The supplier row with a blank company name fails, leaving just one supplier.
        Assert.Equal(85000m, new SupplierRepository(db).GetAll().Single().Balance);
        Assert.Equal(2, Events(db, ImportEvents.ImportCompletedEvent).Count);
    }

    [Fact]
    public void A_file_that_is_not_a_workbook_previews_as_one_file_error_and_cannot_be_committed()
    {
        using var shop = TestShop.Create();
        var import = new ImportService(shop.Open());

        // Comma-separated text under an .xlsx name is not a workbook.
        var preview = import.PreviewCustomers("customers.xlsx", "Name,Phone\nAli,0300"u8.ToArray());

        Assert.Equal("This file could not be read as an Excel workbook. Save it as .xlsx and try again.",
            Assert.Single(preview.FileErrors));
        // The commit refuses any preview with file errors and reports the code import_file_errors.
        Assert.Equal("import_file_errors", Assert.Throws<QuavaRix.Core.DomainException>(() =>
            import.CommitCustomers(SellingTests.Admin, Permissions.BuiltIn, preview)).Code);
    }

    /// <summary>A workbook made the way a shopkeeper fills one in: a header row, then the rows.</summary>
    internal static byte[] Workbook(TestShop shop, string name, object[] headers, params object[][] rows)
    {
        var workbook = new XlsxWorkbook();
        var sheet = workbook.AddSheet("Sheet1");
        // The headings go in as the first row, so data rows start at Excel row 2.
        sheet.AppendRow(headers);
        foreach (var row in rows) sheet.AppendRow(row);
        var path = Path.Combine(shop.Folder, name);
        XlsxWriter.Save(workbook, path);
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Reads the JSON payloads of outbox rows that have the given event type.
    /// </summary>
    private static List<string> Events(AgroDatabase db, string type) => db.Read(s =>
        s.Query("SELECT payload FROM v2_sync_outbox WHERE event_type = @type", new { type })
            .Select(r => r.TextOrEmpty("payload")).ToList());
}
