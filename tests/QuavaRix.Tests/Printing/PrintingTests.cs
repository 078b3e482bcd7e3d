/*
 * Tests the print jobs of a new shop, built from its own records. NewShop names the shop and adds
 * a ten-bag product, and CashSale checks out a fully paid bill through the till. Receipt gathers
 * the bill through PrintDataReader before SaleReceipt builds the receipt. The tests lay receipts
 * out on the thermal roll, encode them as ESC/POS bytes and render PDFs whose text PdfPig reads
 * back. They also read printer settings back from the shop and from the device file. One test sets
 * the static SlipLanguage.Localize and clears it in a finally block, so the hook does not reach
 * other tests.
 */
using System.Text;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Urdu;
using QuavaRix.Printing.Data;
using QuavaRix.Printing.Documents;
using QuavaRix.Printing.EscPos;
using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Receipts;
using QuavaRix.Printing.Render;
using QuavaRix.Printing.Settings;
using QuavaRix.Tests.Data;
using UglyToad.PdfPig;
using static QuavaRix.Tests.Domain.SellingTests;

namespace QuavaRix.Tests.Printing;

/// <summary>The print jobs, through the document classes as the desktop's PrintServices and ReceiptPrint
/// call them, on a new shop's own data.</summary>
public sealed class PrintingTests
{
    /// <summary>
    /// Admin with the built-in permissions, for services that take a party actor rather than the
    /// user and permissions apart.
    /// </summary>
    private static readonly PartyActor Actor = new(Admin, Permissions.BuiltIn);

    /// <summary>A new shop with its name and a product of ten bags.</summary>
    private static (TestShop Shop, AgroDatabase Db, long ProductId) NewShop()
    {
        var shop = TestShop.Create();
        AgroDatabase db = shop.Open();
        // The shop name, the product name and its sale price of 150 are what the tests later look
        // for on the printed output.
        new SettingsRepository(db).Set("shop_name", "Green Fields Agro");
        long productId = new ProductService(new ProductRepository(db)).Create(Admin, Permissions.BuiltIn,
            new ProductDraft { Name = "Urea 50kg", SalePrice = 150m, PurchasePrice = 120m, OpeningQuantity = 10m });
        return (shop, db, productId);
    }

    /// <summary>A cash bill of three bags (or as many as given), paid in full, as the till checks it out.</summary>
    private static Sale CashSale(AgroDatabase db, long productId, decimal bags = 3m)
    {
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, bags);
        // The amount paid is the bags times the sale price, 3 × 150 = 450 by default, written with
        // the invariant culture so the decimal point does not depend on the machine's locale.
        till.TypePaid((bags * 150m).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;
    }

    /// <summary>The bill's receipt, as ReceiptPrint.ForSale builds it from what PrintDataReader gathers.</summary>
    private static ReceiptDocument Receipt(PrintDataReader data, Sale sale)
    {
        SaleForPrint bill = data.Sale(sale)!;
        // The shop used is the one found for this sale's id, the print time is the reader's clock,
        // and any returns against the bill are passed along.
        return SaleReceipt.Build(bill.Sale, bill.Balances, data.ShopFor(sale.Id), data.Now, bill.Returns);
    }

    private static string PdfText(PrintDocument document)
    {
        byte[] pdf = PdfRenderer.Render(document);
        using var opened = PdfDocument.Open(pdf);
        // The text of every page is joined and then squeezed, so the checks hold whatever spacing
        // the renderer uses.
        return Squeezed(string.Concat(opened.GetPages().Select(p => p.Text)));
    }

    /// <summary>Text without its spaces: the PDF draws spaced-out titles letter by letter.</summary>
    private static string Squeezed(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));

    [Fact]
    public void A_cash_bill_is_laid_out_on_the_80mm_roll_and_encoded_as_EscPos_bytes()
    {
        var (shop, db, productId) = NewShop();
        using var _ = shop;
        Sale sale = CashSale(db, productId);
        ReceiptDocument receipt = Receipt(new PrintDataReader(db), sale);

        // ReceiptPrinter.Preview: the slip on the roll's printable 72 mm.
        PageModel page = ThermalLayout.Layout(SlipLanguage.Apply(receipt)).Pages[0];
        // The page width in points, divided by points per millimetre, must equal the printable
        // width to three decimal places.
        Assert.Equal(ReceiptDocument.PrintableWidthMm, page.Width / Units.PointsPerMm, 3);
        string lines = string.Join("\n", page.TextLines());
        Assert.Contains("GREEN FIELDS AGRO", lines);
        Assert.Contains("Urea 50kg", lines);

        // DocumentPrinter.TryDirect in ESC/POS mode, with the device's 48 columns and cut.
        string printed = Encoding.Latin1.GetString(EscPosEncoder.Encode(receipt, new EscPosOptions(48, true)));
        // The bytes are read as Latin-1, so each byte maps to one character. The checks look at
        // the fixed opening and closing sequences of an encode made with 48 columns and cut on,
        // and at 450.00, which is 3 bags × 150.
        Assert.StartsWith("\u001b@", printed);
        Assert.Contains("GREEN FIELDS AGRO", printed);
        Assert.Contains("Urea 50kg", printed);
        Assert.Contains("Rs. 450.00", printed);
        Assert.EndsWith("\u001dVB\0", printed);
    }

    [Fact]
    public void Addresses_typed_on_two_lines_print_on_two_lines_in_EscPos()
    {
        var (shop, db, productId) = NewShop();
        using var _ = shop;
        // The shop address uses CRLF and the customer's address a bare LF, so both kinds of line
        // break are covered.
        new SettingsRepository(db).Set("shop_address", "Main Bazar\r\nOkara");
        long customerId = new CustomerRepository(db).Insert(Actor,
            new CustomerForm("Ali Raza", Address: "House 5\nChak 12"), CustomerEntryPoint.PartiesScreen);
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.SelectCustomer(new CustomerRepository(db).GetById(customerId)!);
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, 3m);
        till.TypePaid("450");
        Sale sale = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;

        // DocumentPrinter.TryDirect in ESC/POS mode: each address line on a line of its own.
        List<string> lines = EscPosEncoder.Layout(Receipt(new PrintDataReader(db), sale), 48).Select(l => l.Text.Trim()).ToList();
        Assert.Contains("Main Bazar", lines);
        Assert.Contains("Okara", lines);
        Assert.Contains("House 5", lines);
        Assert.Contains("Chak 12", lines);
        // Neither kind of break may survive inside a laid-out line or turn into a question mark.
        Assert.DoesNotContain(lines, l => l.Contains('?') || l.Contains('\n'));
    }

    [Fact]
    public void A_bill_of_wide_figures_keeps_its_AMOUNT_column_as_wide_as_its_amounts()
    {
        var (shop, db, _) = NewShop();
        using var __ = shop;
        // 25 bags × 12500 = 312500, the widest amount on this bill.
        long productId = new ProductService(new ProductRepository(db)).Create(Admin, Permissions.BuiltIn,
            new ProductDraft { Name = "DAP 50kg", UnitType = "Bags", SalePrice = 12500m, PurchasePrice = 12000m, OpeningQuantity = 40m });
        var till = new PosTill();
        till.Open(null);
        till.SwitchSaleType("Cash");
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, 25m);
        till.TypePaid("312500");
        Sale sale = new SaleService(db).Checkout(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;

        // "312500.00" at the AMOUNT cells' type size 10, each character at least a digit wide.
        TableBlock items = Receipt(new PrintDataReader(db), sale).Blocks.OfType<TableBlock>().First();
        // The AMOUNT column must have a set width, and it must fit the nine characters of
        // 312500.00, each at least DigitEm × 10 points wide.
        double amount = items.Columns.Single(c => c.Header == "AMOUNT").Width!.Value;
        Assert.True(amount >= "312500.00".Length * SaleReceipt.DigitEm * 10, $"AMOUNT is {amount:0.##} pt wide");
    }

    [Fact]
    public void A_shop_that_chose_Urdu_gets_its_slip_in_Urdu_right_to_left()
    {
        var (shop, db, productId) = NewShop();
        using var _ = shop;
        // The sale is made before the language is set; the slip is built afterwards, so the
        // language takes effect at print time.
        Sale sale = CashSale(db, productId);
        // The settings page's receipt language, and every label and the shop's name typed in Urdu.
        new SettingsRepository(db).Set("receipt_language", "ur");
        var service = new UrduNamesService(db);
        // Every label and shop_info name gets Urdu text, and Grand Total gets text of its own so
        // the test can find that line.
        service.SaveTyped(Actor, service.All().Where(n => n.Kind is "label" or "shop_info")
            .Select(n => (n.Kind, n.English, n.English == "Grand Total" ? "کل رقم" : "اردو")));

        // PrintingModule's localizer: the shop's Urdu names, when they are ready to print.
        SlipLanguage.Localize = receipt => db.Read(UrduNames.ForSlips) is { } urdu ? UrduSlip.Translate(receipt, urdu) : receipt;
        try
        {
            // Apply runs the Localize hook set above. The hook returns the receipt unchanged when
            // ForSlips yields null, and otherwise the translated receipt.
            ReceiptDocument slip = SlipLanguage.Apply(Receipt(new PrintDataReader(db), sale));
            Assert.True(slip.RightToLeft);
            Assert.Contains(slip.Describe(), line => line.Contains("کل رقم"));
            Assert.Contains(ThermalLayout.Layout(slip).Pages[0].TextLines(), line => line.Contains("کل رقم"));
        }
        finally
        {
            // Localize is static, so it is cleared here even when an assertion fails.
            SlipLanguage.Localize = null;
        }
    }

    [Fact]
    public void A_payment_receipt_and_a_booking_gate_pass_come_out_of_the_shops_records()
    {
        var (shop, db, productId) = NewShop();
        using var _ = shop;
        long customerId = new CustomerRepository(db).Insert(Actor,
            new CustomerForm("Ali Raza", Village: "Chak 12", OpeningBalance: 1000m), CustomerEntryPoint.PartiesScreen);
        var data = new PrintDataReader(db);

        // Money taken on the khata page, printed as ReceiptPrint.ForPayment prints it.
        CollectResult paid = new RecoveryService(db).Collect(Admin, Permissions.BuiltIn,
            new CollectInput(customerId, 400m, "Part payment", "Cash", PreviousDue: 1000m), RecoveryEntryPoint.Khata);
        string payment = string.Join("\n", PaymentReceipt.Build(PaymentSlip.From(paid.Slip), data.Shop(), data.Now).Describe());
        Assert.Contains("PAYMENT RECEIPT", payment);
        Assert.Contains("Ali Raza", payment);
        Assert.Contains("Rs. 400.00", payment);
        // The opening balance of 1000 less the 400 collected leaves the 600 checked here.
        Assert.Contains("Rs. 600.00", payment);

        // A booking of five bags with 200 paid, three lifted at the till as PosBackend.Lift records it;
        // the gate pass as ReceiptPrint.ForGatePass builds it.
        new SettingsRepository(db).Set(BookingRepository.EnabledKey, "true");
        // Bookings are switched on by the setting above before the service takes one.
        var bookings = new BookingService(db);
        // Five bags at 140 each, with 200 paid in advance.
        Booking booking = bookings.Take(Admin, Permissions.BuiltIn,
            new BookingForm(customerId, [new BookingFormLine(productId, 5m, 140m)], 200m)).Booking;
        var till = new PosTill();
        till.Open(null);
        till.SelectCustomer(new CustomerRepository(db).GetById(customerId)!);
        // Single requires the customer to have exactly one open booking to pick.
        BookingRules.Pick(till, new BookingRepository(db).OpenForCustomer(customerId).Single());
        till.Cart.AddProduct(new ProductRepository(db).GetById(productId)!, 3m);
        Sale lifted = bookings.Lift(Admin, Permissions.BuiltIn, till, CheckoutAnswers.None).Sale!;
        GatePassData pass = data.GatePass(booking.Id, lifted)!;
        string gatePass = string.Join("\n", BookingSlips.GatePass(
            pass.Booking, pass.LiftingNumber, pass.Date, pass.Lines, pass.ReceivedBy ?? string.Empty, data.Shop()).Describe());
        Assert.Contains("GATE PASS", gatePass);
        Assert.Contains(booking.BookingNumber, gatePass);
        Assert.Contains("#1", gatePass);
        // The row shows 3 bags lifted, and 2 matches the five booked less those three; #1 is the
        // first lifting.
        Assert.Contains("ROW Urea 50kg | 3 | 2", gatePass);
    }

    [Fact]
    public void An_A4_invoice_and_a_customer_statement_open_as_PDFs_holding_their_lines_and_totals()
    {
        var (shop, db, productId) = NewShop();
        using var _ = shop;
        Sale sale = CashSale(db, productId);
        var data = new PrintDataReader(db);

        // ReceiptPrint.PrintA4 / Share: the outlet's shop, its logo (the bundled mark here), the reader's clock.
        SaleForPrint bill = data.Sale(sale)!;
        var outlet = data.ShopFor(sale.Id);
        // The outlet found for the sale supplies the logo path, and 450.00 below is 3 bags × 150.
        string invoice = PdfText(A4Invoice.Build(bill.Sale, bill.Balances, outlet, DocumentLogo.Load(outlet.LogoPath), data.Now, bill.Returns));
        Assert.Contains(sale.InvoiceNumber, invoice);
        Assert.Contains(Squeezed("Urea 50kg"), invoice);
        Assert.Contains("450.00", invoice);

        // LedgerViewModel: the customer's full statement.
        long customerId = new CustomerRepository(db).Insert(Actor,
            new CustomerForm("Ali Raza", OpeningBalance: 1000m), CustomerEntryPoint.PartiesScreen);
        // The customer is added after the cash sale, so the statement shows the opening balance of
        // 1000, written with a group separator.
        var statement = data.CustomerStatement(customerId);
        var head = data.Shop();
        string text = PdfText(StatementPdf.Customer(statement, true, head, DocumentLogo.Load(head.LogoPath), data.Now));
        Assert.Contains(Squeezed("Ali Raza"), text);
        Assert.Contains("1,000", text);
    }

    [Fact]
    public void A_bank_statement_and_the_stock_report_render_to_PDF()
    {
        var (shop, db, _) = NewShop();
        using var __ = shop;
        var bank = new BankService(db);
        BankAccount account = bank.CreateAccount(Admin, Permissions.BuiltIn,
            new BankAccountInput(AccountType.Bank, "Meezan Bank", "Shop Current", "0101-22", OpeningBalance: 5000m));
        bank.AddEntry(Admin, Permissions.BuiltIn,
            new BankEntryInput(account.Id, BankDirections.In, 2500m, shop.Clock.LocalNow, BankEntryCategories.CashDeposit, "DEP-7"));
        var data = new PrintDataReader(db);
        var head = data.Shop();

        // BanksViewModel.Build: the account's whole statement.
        string statement = PdfText(BankStatementPdf.Build(data.BankStatement(account.Id)!, head.Name, DocumentLogo.Load(head.LogoPath), data.Now));
        // The bank name is checked in capitals, as the PDF draws it.
        Assert.Contains(Squeezed("MEEZAN BANK"), statement);
        Assert.Contains("DEP-7", statement);
        // The opening balance of 5000 plus the 2500 deposited gives the 7,500.00 the statement
        // must show.
        Assert.Contains("7,500.00", statement);

        // InventoryViewModel: the stock report over the shop's products.
        string report = PdfText(ReportPdfs.StockReport(new ProductRepository(db).GetAll(true), head, DocumentLogo.Load(head.LogoPath), data.Now));
        Assert.Contains(Squeezed("Urea 50kg"), report);
    }

    [Fact]
    public void This_PCs_printer_settings_are_saved_and_read_back_and_a_cash_bill_prints_at_once()
    {
        var (shop, db, productId) = NewShop();
        using var _ = shop;
        // The settings page saves the receipt printer and auto-print; the device file keeps the ESC/POS mode.
        new SettingsRepository(db).SetAll(new PrinterSettings("POS-80 Counter", true).ToSettings(), Admin.Id);
        // The ESC/POS mode, columns and cut are kept in printing.json under the shop folder. The
        // printer name and auto-print are saved in the shop database instead.
        var store = new DevicePrintSettingsStore(Path.Combine(shop.Folder, "printing.json"));
        store.Save(new DevicePrintSettings { Mode = ThermalPrintMode.EscPos, EscPosColumns = 42, EscPosCut = false });

        PrinterSettings settings = new PrintDataReader(db).Printer();
        Assert.Equal(new PrinterSettings("POS-80 Counter", true), settings);
        // The reader's second argument supplies the thermal printer's name, which is trimmed
        // before Printer returns it.
        Assert.Equal("Till 2", new PrintDataReader(db, () => " Till 2 ").Printer().ThermalPrinterName);
        Assert.Equal(new DevicePrintSettings { Mode = ThermalPrintMode.EscPos, EscPosColumns = 42, EscPosCut = false }, store.Load());

        // What AutoPrint.Decide reads for a new bill: direct print is on, and a cash bill waits for no balances.
        Sale sale = CashSale(db, productId);
        Assert.True(settings.DirectPrint);
        Assert.False(SaleReceipt.WantsBalances(sale));
    }
}
