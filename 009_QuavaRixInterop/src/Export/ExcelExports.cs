/*
 * Builds xlsx workbooks for the stock report, the sales report, the customer, supplier and shop
 * ledgers and the daily register. Each one is returned as an ExcelExport that pairs the workbook
 * with a suggested file name. Every builder adds one sheet, writes a header or title block first
 * and then one row per record. The ledger builders pass their entries through LedgerBalance.Chain
 * to get a running balance for each row, and they print its absolute value with a Dr/Cr label.
 * Shared private helpers fix the date, time and file-name formats with the invariant culture, and
 * they turn decimal amounts into doubles for numeric cells.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.DailyRegister;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Sales;
using QuavaRix.Interop.Import;
using QuavaRix.Interop.Xlsx;

namespace QuavaRix.Interop.Export;

/// <summary>
/// The excel exports: stock report, sales report with TOTAL row, customer, supplier and shop
/// ledgers with a title block, and the daily register.
/// </summary>
public static partial class ExcelExports
{
    /// <summary>
    /// The header goes on row 0 and product i goes on row i + 1, so the highlight for that product
    /// targets row i + 1. The closing TOTAL row sums only quantity and stock value. Its other cells
    /// are empty strings so that it still has twelve cells. The file name stamps now as yyyyMMdd.
    /// </summary>
    public static ExcelExport StockReport(IReadOnlyList<Product> products, DateTime now)
    {
        var workbook = new XlsxWorkbook();
        var sheet = workbook.AddSheet("Stock Report");
        string[] headers =
        [
            "#", "Product Name", "Category", "Unit", "Quantity", "Purchase Price", "Sale Price",
            "Credit Price", "Stock Value", "Min Qty", "Expiry Date", "Status",
        ];
        HeaderRow(sheet, headers, center: true);

        for (var i = 0; i < products.Count; i++)
        {
            var product = products[i];
            // An expiry that LegacyDates cannot parse leaves the cell empty. A parsed date is
            // written day/month/year without zero padding, unlike the dd/MM/yyyy form that Date
            // produces.
            var expiry = LegacyDates.TryParse(product.ExpiryDate) is { } parsed
                ? $"{parsed.Day}/{parsed.Month}/{parsed.Year}"
                : string.Empty;
            sheet.AppendRow(
                (long)(i + 1),
                product.Name,
                product.CategoryName ?? string.Empty,
                product.UnitType,
                Real(product.Quantity),
                Real(product.PurchasePrice),
                Real(product.SalePrice),
                Real(product.CreditPrice),
                Real(product.StockValue),
                Real(product.MinQuantity),
                expiry,
                StockStatus(product));
            // Low-stock and out-of-stock rows share one style: red text on a pale fill across all
            // twelve columns.
            if (product.IsLowStock || product.IsOutOfStock)
            {
                StyleRow(sheet, i + 1, headers.Length, new XlsxStyle { FontColor = "DC2626", Fill = "FEF3C7" });
            }
        }

        sheet.AppendRow(
            "TOTAL", string.Empty, string.Empty, string.Empty, Real(products.Sum(p => p.Quantity)),
            string.Empty, string.Empty, string.Empty, Real(products.Sum(p => p.StockValue)),
            string.Empty, string.Empty, string.Empty);

        return new ExcelExport(workbook, $"Stock_Report_{Today(now)}.xlsx");
    }

    /// <summary>
    /// Out of stock is tested first, so a product flagged both out of stock and low stock reports
    /// OUT OF STOCK. A null product throws.
    /// </summary>
    public static string StockStatus(Product p)
    {
        ArgumentNullException.ThrowIfNull(p);
        return p.IsOutOfStock ? "OUT OF STOCK" : p.IsLowStock ? "LOW STOCK" : "OK";
    }

    /// <summary>
    /// Uses the same layout as the stock report, with a left-aligned header. The TOTAL row puts the
    /// number of sales in the Customer column and sums the six money columns.
    /// </summary>
    public static ExcelExport Sales(IReadOnlyList<Sale> sales, DateTime from, DateTime to)
    {
        var workbook = new XlsxWorkbook();
        var sheet = workbook.AddSheet("Sales Report");
        string[] headers =
        [
            "#", "Invoice #", "Date", "Time", "Customer", "Sale Type", "Items", "Subtotal",
            "Discount", "Tax", "Total", "Paid", "Balance", "Notes",
        ];
        HeaderRow(sheet, headers, center: false);

        for (var i = 0; i < sales.Count; i++)
        {
            var sale = sales[i];
            // When a sale has no date, both the Date cell and the Time cell stay empty, and a
            // missing customer name is shown as Walk-in.
            var date = sale.SaleDateValue;
            sheet.AppendRow(
                (long)(i + 1),
                sale.InvoiceNumber,
                date.HasValue ? Date(date.Value) : string.Empty,
                date.HasValue ? Time(date.Value) : string.Empty,
                sale.CustomerName ?? "Walk-in",
                sale.SaleType,
                sale.ItemCount,
                Real(sale.Subtotal),
                Real(sale.Discount),
                Real(sale.Tax),
                Real(sale.Total),
                Real(sale.PaidAmount),
                Real(sale.Balance),
                sale.Notes ?? string.Empty);
            // Only sales with a positive balance get the pale fill. A zero or negative balance
            // leaves the row unstyled.
            if (sale.Balance > 0)
            {
                StyleRow(sheet, i + 1, headers.Length, new XlsxStyle { Fill = "FEF3C7" });
            }
        }

        sheet.AppendRow(
            "TOTAL", string.Empty, string.Empty, string.Empty, $"{sales.Count} sales", string.Empty, string.Empty,
            Real(sales.Sum(e => e.Subtotal)), Real(sales.Sum(e => e.Discount)), Real(sales.Sum(e => e.Tax)),
            Real(sales.Sum(e => e.Total)), Real(sales.Sum(e => e.PaidAmount)), Real(sales.Sum(e => e.Balance)),
            string.Empty);

        // Both dates go through Date, and then slashes become hyphens so the name holds no path
        // separator. For example, dd/MM/yyyy becomes dd-MM-yyyy.
        var fileName = $"Sales_{Date(from).Replace('/', '-')}_to_{Date(to).Replace('/', '-')}.xlsx";
        return new ExcelExport(workbook, fileName);
    }

    /// <summary>
    /// The customer ledger sheet: title block, then the statement's own columns.
    /// </summary>
    public static ExcelExport CustomerLedger(
        Customer customer,
        IReadOnlyList<LedgerEntry> ledger,
        IReadOnlyDictionary<string, string> settings,
        DateTime now,
        IReadOnlyDictionary<string, decimal>? totals = null,
        IReadOnlyDictionary<long, IReadOnlyList<string>>? itemsBySale = null
    )
    {
        // Setting returns null only for a missing key. So the Rs. default and the store-name
        // default apply only when the key is absent, not when the stored value is an empty string.
        var symbol = Setting(settings, "currency_symbol") ?? "Rs.";
        var workbook = new XlsxWorkbook();
        var sheet = workbook.AddSheet("Ledger");
        // row holds the next free row index and is advanced by title. A bare row++ leaves a blank
        // separator row.
        var row = 0;
        // Writes cells from column 0 of the current row. A decimal becomes a double through Real,
        // so amounts stay numeric, null becomes the text null, and any other value is written as
        // its ToString.
        void title(params object?[] cells)
        {
            for (var c = 0; c < cells.Length; c++)
            {
                sheet.Set(row, c, cells[c] switch { decimal d => Real(d), null => "null", var other => other.ToString() });
            }

            row++;
        }

        title(Setting(settings, "shop_name") ?? "Agriculture Store");
        title("Customer Ledger");
        row++;
        title("Customer", customer.Name);
        // Each optional detail gets a row only when it is non-empty, so the row where the table
        // starts varies from customer to customer.
        if (!string.IsNullOrEmpty(customer.FatherName))
        {
            title("Father name", customer.FatherName);
        }

        if (!string.IsNullOrEmpty(customer.Village))
        {
            title("Village", customer.Village);
        }

        if (!string.IsNullOrEmpty(customer.Phone))
        {
            title("Phone", customer.Phone);
        }

        title($"Outstanding ({symbol})", customer.Balance);
        // A totals dictionary that lacks a key gives zero for that line through GetValueOrDefault.
        if (totals != null)
        {
            title($"Total sales ({symbol})", totals.GetValueOrDefault("sales"));
            title($"Total received ({symbol})", totals.GetValueOrDefault("paid"));
        }

        title("Generated", Date(now));
        row++;

        title("Date", "Type", "Reference", "Particulars", "Items", "Debit", "Credit", "Balance", "Dr/Cr");
        foreach (var chained in LedgerBalance.Chain(ledger))
        {
            var entry = chained.Entry;
            // A positive amount goes in Debit. Anything else, zero included, goes in Credit. Both
            // are written as absolute values. A negative running balance is labelled CR, and a
            // zero or positive one DR.
            var debit = entry.Amount > 0;
            // Only sale entries with a reference id look up item names. A missing dictionary or a
            // missing id gives an empty list, which LedgerNote.Particulars receives along with the
            // dash fallback.
            var items = entry is { ReferenceType: "sale", ReferenceId: { } id }
                ? itemsBySale?.GetValueOrDefault(id) ?? Array.Empty<string>()
                : Array.Empty<string>();
            title(
                entry.TransactionDateValue is { } when ? Date(when) : string.Empty,
                entry.TransactionType,
                LedgerNote.Reference(entry.Description) ?? string.Empty,
                LedgerNote.Particulars(entry.Description, items, "—"),
                string.Join(", ", items),
                debit ? Math.Abs(entry.Amount) : string.Empty,
                debit ? string.Empty : Math.Abs(entry.Amount),
                Math.Abs(chained.Balance),
                chained.Balance < 0 ? "CR" : "DR");
        }

        return new ExcelExport(workbook, $"Ledger_{Safe(customer.Name)}_{Today(now)}.xlsx");
    }

    /// <summary>Supplier statement.</summary>
    public static ExcelExport SupplierLedger(
        Supplier supplier,
        IReadOnlyList<LedgerEntry> ledger,
        IReadOnlyDictionary<string, string> settings,
        DateTime now,
        IReadOnlyDictionary<string, decimal>? totals = null,
        IReadOnlyDictionary<long, IReadOnlyList<PurchaseItem>>? itemsByPurchase = null
    )
    {
        // Unlike the customer ledger, this one adds rows with AppendRow and converts each amount
        // with Real at the call site.
        var symbol = Setting(settings, "currency_symbol") ?? "Rs.";
        var workbook = new XlsxWorkbook();
        var sheet = workbook.AddSheet("Ledger");
        sheet.AppendRow(Setting(settings, "shop_name") ?? "Agriculture Store");
        sheet.AppendRow("Supplier Ledger");
        sheet.AppendRow(string.Empty);
        sheet.AppendRow("Supplier", supplier.CompanyName);
        if (!string.IsNullOrEmpty(supplier.ContactPerson))
        {
            sheet.AppendRow("Contact", supplier.ContactPerson);
        }

        if (!string.IsNullOrEmpty(supplier.Phone))
        {
            sheet.AppendRow("Phone", supplier.Phone);
        }

        sheet.AppendRow($"Payable ({symbol})", Real(supplier.Balance));
        if (totals != null)
        {
            sheet.AppendRow($"Total business ({symbol})", Real(totals.GetValueOrDefault("business")));
            sheet.AppendRow($"Total paid ({symbol})", Real(totals.GetValueOrDefault("paid")));
        }

        sheet.AppendRow("Generated", Date(now));
        sheet.AppendRow(string.Empty);
        sheet.AppendRow("Date", "Type", "Reference", "Particulars", "Items", "Debit", "Credit", "Balance", "Dr/Cr");
        foreach (var chained in LedgerBalance.Chain(ledger))
        {
            var entry = chained.Entry;
            // The columns mirror the customer ledger: a positive amount lands in Credit, any other
            // amount in Debit, and a negative running balance reads DR.
            var debit = entry.Amount > 0;
            IReadOnlyList<PurchaseItem> items = entry is { ReferenceType: "purchase", ReferenceId: { } id }
                ? itemsByPurchase?.GetValueOrDefault(id) ?? Array.Empty<PurchaseItem>()
                : Array.Empty<PurchaseItem>();
            // Each purchase item is shown as its name, or Item when the name is missing, then x
            // and the quantity from Grouped. For example, a quantity of 1500 gives x1,500.
            var names = string.Join(", ", items.Select(i => (i.ProductName ?? "Item") + " x" + Grouped(i.Quantity)));
            // Item names have their own column, so Particulars gets no items and an empty
            // fallback.
            sheet.AppendRow(
                entry.TransactionDateValue is { } when ? Date(when) : string.Empty,
                entry.TransactionType,
                LedgerNote.Reference(entry.Description) ?? string.Empty,
                LedgerNote.Particulars(entry.Description, Array.Empty<string>(), string.Empty),
                names,
                debit ? string.Empty : Real(Math.Abs(entry.Amount)),
                debit ? Real(Math.Abs(entry.Amount)) : string.Empty,
                Real(Math.Abs(chained.Balance)),
                chained.Balance < 0 ? "DR" : "CR");
        }

        return new ExcelExport(workbook, $"SupplierLedger_{Safe(supplier.CompanyName)}_{Today(now)}.xlsx");
    }

    /// <summary>
    /// Has the same title-then-table shape as the supplier ledger but no Items column, so each row
    /// has eight cells. The sign mapping follows the customer ledger: a positive amount goes in
    /// Debit, and a negative running balance reads CR.
    /// </summary>
    public static ExcelExport ShopKhata(
        Shop shop,
        IReadOnlyList<LedgerEntry> ledger,
        IReadOnlyDictionary<string, string> settings,
        DateTime now
    )
    {
        var symbol = Setting(settings, "currency_symbol") ?? "Rs.";
        var workbook = new XlsxWorkbook();
        var sheet = workbook.AddSheet("Khata");
        sheet.AppendRow(Setting(settings, "shop_name") ?? "Agriculture Store");
        sheet.AppendRow("Shop Khata");
        sheet.AppendRow(string.Empty);
        sheet.AppendRow("Shop", shop.ShopName);
        if (!string.IsNullOrEmpty(shop.ProprietorName))
        {
            sheet.AppendRow("Proprietor", shop.ProprietorName);
        }

        if (!string.IsNullOrEmpty(shop.Area))
        {
            sheet.AppendRow("Area", shop.Area);
        }

        if (!string.IsNullOrEmpty(shop.Phone))
        {
            sheet.AppendRow("Phone", shop.Phone);
        }

        // The third cell describes the sign of the balance: positive means receivable, negative
        // means an advance is held, and zero means settled.
        sheet.AppendRow(
            $"Balance ({symbol})",
            Real(shop.Balance),
            shop.Balance > 0 ? "Receivable from shop" : shop.Balance < 0 ? "Advance held" : "Settled");
        sheet.AppendRow("Generated", Date(now));
        sheet.AppendRow(string.Empty);
        sheet.AppendRow("Date", "Type", "Reference", "Particulars", "Debit", "Credit", "Balance", "Dr/Cr");
        foreach (var chained in LedgerBalance.Chain(ledger))
        {
            var entry = chained.Entry;
            var debit = entry.Amount > 0;
            sheet.AppendRow(
                entry.TransactionDateValue is { } when ? Date(when) : string.Empty,
                entry.TransactionType,
                LedgerNote.Reference(entry.Description) ?? string.Empty,
                LedgerNote.Particulars(entry.Description, Array.Empty<string>(), string.Empty),
                debit ? Real(Math.Abs(entry.Amount)) : string.Empty,
                debit ? string.Empty : Real(Math.Abs(entry.Amount)),
                Real(Math.Abs(chained.Balance)),
                chained.Balance < 0 ? "CR" : "DR");
        }

        return new ExcelExport(workbook, $"Khata_{Safe(shop.ShopName)}_{Today(now)}.xlsx");
    }

    /// <summary>
    /// All entries on one sheet. Cheque number and due date have their own columns, empty where
    /// no cheque is noted.
    /// </summary>
    public static ExcelExport DailyRegister(
        string title,
        DateTime from,
        DateTime to,
        IReadOnlyList<DailyEntry> entries,
        IReadOnlyDictionary<ChequeKey, ChequeNote> cheques,
        IReadOnlyDictionary<string, string> settings,
        DateTime now
    )
    {
        // Writes a five-row title block and a blank row, then an eighteen-column header, then one
        // row per entry in the order given.
        var symbol = Setting(settings, "currency_symbol") ?? "Rs.";
        var workbook = new XlsxWorkbook();
        var sheet = workbook.AddSheet("Register");
        sheet.AppendRow(Setting(settings, "shop_name") ?? "Agriculture Store");
        sheet.AppendRow(title);
        sheet.AppendRow("Period", Date(from), Date(to));
        sheet.AppendRow("Entries", (long)entries.Count);
        sheet.AppendRow("Generated", Date(now));
        sheet.AppendRow(string.Empty);
        sheet.AppendRow(
            "Date", "Time", "Kind", "Channel", "Ref", "Party", "Place", "Phone", "Items", "Note", "How paid",
            "Account", "Cheque #", "Cheque due", $"Bill total ({symbol})", $"Amount ({symbol})",
            $"Party balance ({symbol})", "Recorded by");
        foreach (var entry in entries)
        {
            // An entry with no cheque note gets null here, which leaves both cheque cells empty.
            var cheque = cheques.GetValueOrDefault(ChequeKey.Of(entry));
            sheet.AppendRow(
                entry.At is { } day ? Date(day) : string.Empty,
                entry.At is { } when ? Time(when) : string.Empty,
                entry.Kind,
                entry.Channel,
                entry.Ref ?? string.Empty,
                entry.Party ?? string.Empty,
                entry.PartyPlace ?? string.Empty,
                entry.PartyPhone ?? string.Empty,
                entry.Items ?? string.Empty,
                entry.Note ?? string.Empty,
                entry.ModeLabel,
                entry.AccountName ?? string.Empty,
                cheque?.Number ?? string.Empty,
                cheque?.DueDate ?? string.Empty,
                entry.BillTotal is { } total ? Real(total) : string.Empty,
                Real(entry.Amount),
                entry.PartyBalance is { } balance ? Real(balance) : string.Empty,
                entry.Who ?? string.Empty);
        }

        // Unlike the other exports, the dates in this name come from LegacyDates.ToDateOnly, and
        // the caller's title passes through Safe.
        return new ExcelExport(workbook, $"{Safe(title)}_{LegacyDates.ToDateOnly(from)}_to_{LegacyDates.ToDateOnly(to)}.xlsx");
    }

    /// <summary>
    /// Styles row 0, so it must run before any other row is appended. The centered variant copies
    /// ExcelStyles.Header with only Align changed.
    /// </summary>
    private static void HeaderRow(XlsxSheet sheet, string[] headers, bool center)
    {
        sheet.AppendRow(headers);
        for (var c = 0; c < headers.Length; c++)
        {
            sheet.Style(0, c, center ? ExcelStyles.Header with { Align = XlsxAlign.Center } : ExcelStyles.Header);
        }
    }

    /// <summary>
    /// Row indexes here are sheet rows, with the header counted as row 0.
    /// </summary>
    private static void StyleRow(XlsxSheet sheet, int row, int columns, XlsxStyle style)
    {
        for (var c = 0; c < columns; c++)
        {
            sheet.Style(row, c, style);
        }
    }

    private static string? Setting(IReadOnlyDictionary<string, string> settings, string key) =>
        settings.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Numeric cells take doubles, so each decimal amount goes through Dec.ToReal.
    /// </summary>
    private static double Real(decimal value) => Dec.ToReal(value);

    private static string Date(DateTime value) => value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives a 12-hour clock with an AM or PM marker. The invariant culture keeps the marker text
    /// fixed.
    /// </summary>
    private static string Time(DateTime value) => value.ToString("hh:mm tt", CultureInfo.InvariantCulture);

    private static string Today(DateTime now) => now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each run of characters outside ASCII letters and digits becomes a single underscore. For
    /// example, Green Field Co. gives Green_Field_Co_.
    /// </summary>
    internal static string Safe(string name) => NotAlphanumeric().Replace(name, "_");

    /// <summary>
    /// Rounds to a whole number with halves away from zero. It then puts a comma before every group
    /// of three digits, counting from the right, and restores the sign. For example, 1234567.5
    /// rounds to 1234568, which has seven digits, so commas go before indexes 1 and 4, giving
    /// 1,234,568.
    /// </summary>
    internal static string Grouped(decimal value)
    {
        var real = Dec.ToReal(value);
        var digits = Math.Abs(Math.Round(real, MidpointRounding.AwayFromZero)).ToString("F0", CultureInfo.InvariantCulture);
        var output = new StringBuilder();
        for (var i = 0; i < digits.Length; i++)
        {
            if (i > 0 && (digits.Length - i) % 3 == 0)
            {
                output.Append(',');
            }

            output.Append(digits[i]);
        }

        return (real < 0 ? "-" : string.Empty) + output;
    }

    /// <summary>
    /// This source-generated pattern matches one or more characters that are not ASCII letters or
    /// digits, and Safe uses it.
    /// </summary>
    [GeneratedRegex(@"[^A-Za-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex NotAlphanumeric();
}
