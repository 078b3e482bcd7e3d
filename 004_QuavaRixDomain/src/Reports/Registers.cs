/*
 * Builds printable register documents from stock, batch, sale and purchase lists: a stock
 * register, a batch-wise stock register, an expiry report, sales and purchase registers, a
 * company-wise stock report and a daily sales report. Each public method rejects a null list,
 * computes counts and totals, orders the input, turns each item into a row of RegisterCell values
 * carrying colour tone strings, and wraps the rows in sections with summary boxes. Quantity totals
 * go through UnitTally, and money sums are converted to double with Dec.ToReal. StockTally and
 * GroupByCompany are shared helpers used by the batch-based reports. Nothing is kept between
 * calls, and most methods take the caller's now, so expiry status depends only on that argument.
 */
using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Reports;

/// <summary>
/// Stock, expiry, company, sales and purchase registers and the daily sales report.
/// Row quantities are rendered with <see cref="ParchoonMath.RegisterQty"/>; totals are accumulated
/// per unit with <see cref="UnitTally"/> so different units are never summed as one number.
/// </summary>
public static class Registers
{
    /// <summary>
    /// Placeholder text shown in a cell whenever an optional value is null.
    /// </summary>
    private const string Dash = "—";

    // ---- StockRegister -------------------------------------------------------

    /// <summary>
    /// One row per product, expired first, then expiring, then out of stock, then the rest,
    /// each group by name. Low stock is shown as a row status only, not as a summary box.
    /// </summary>
    public static RegisterDocument StockRegister(IReadOnlyList<Product> products, DateTime now, int expiryDays)
    {
        // A null list throws; an empty list yields zero counts, no rows and a total row built from
        // an empty tally.
        ArgumentNullException.ThrowIfNull(products);

        // Expired products are excluded here, so the Expiring and Expired boxes never count the
        // same product. Out of Stock is counted independently, so an expired product with no stock
        // appears in both Expired and Out of Stock.
        int expiring = products.Count(p => p.IsExpiringSoon(now, expiryDays) && !p.IsExpired(now));
        int expired = products.Count(p => p.IsExpired(now));
        int outs = products.Count(p => p.IsOutOfStock);

        // The tally covers every product, including expired ones, and feeds both the Period line
        // and the Qty cell of the total row.
        var tally = new UnitTally();
        foreach (var p in products)
        {
            tally.AddStock(p.Quantity, p.UnitType, p.PackSize, p.BagWeightKg);
        }

        // Rank 0 is expired, 1 is expiring, 2 is out of stock and 3 is everything else. Expired is
        // tested first, so a product that also counts as expiring soon still ranks 0. Ties are
        // broken by lower-cased name compared ordinally.
        var ordered = products
            .OrderBy(p => p.IsExpired(now) ? 0 : p.IsExpiringSoon(now, expiryDays) ? 1 : p.IsOutOfStock ? 2 : 3)
            .ThenBy(p => ReportText.Lower(p.Name), StringComparer.Ordinal)
            .ToList();

        var rows = new List<RegisterRow>();
        for (int i = 0; i < ordered.Count; i++)
        {
            var p = ordered[i];
            bool expd = p.IsExpired(now);
            bool exps = p.IsExpiringSoon(now, expiryDays);

            // Each later assignment overrides the earlier ones, so red beats amber, amber beats
            // orange, and orange beats the stripe. For example, an expired product with zero stock
            // ends up red.
            string? tone = RegisterTone.Stripe(i);
            if (p.IsOutOfStock) tone = "orange";
            if (exps) tone = "amber";
            if (expd) tone = "red";

            // If the expiry text yields no date, the Expiry cell shows Dash with no tone. Status
            // precedence below is EXPIRED, EXPIRING, OUT OF STOCK, LOW, then OK, with red for
            // expired or out of stock and amber for expiring or low.
            DateTime? exp = ReportText.Parse(p.ExpiryDate);
            rows.Add(new RegisterRow(
            [
                new RegisterCell(Num(i + 1)),
                new RegisterCell(p.Name),
                new RegisterCell(p.TechnicalName ?? Dash),
                new RegisterCell(p.Company ?? Dash),
                new RegisterCell(p.RegistrationNo ?? Dash, "blue"),
                new RegisterCell(p.BatchNumber ?? Dash),
                new RegisterCell(StockText.Stock(p.Quantity, p.UnitType, p.PackSize, p.BagWeightKg).TrimEnd(), p.IsOutOfStock ? "red" : null),
                new RegisterCell(exp is { } ed ? ReportText.Date(ed) : Dash, expd ? "red" : exps ? "amber" : null),
                new RegisterCell(
                    expd ? "EXPIRED"
                        : exps ? "EXPIRING"
                        : p.IsOutOfStock ? "OUT OF STOCK"
                        : p.IsLowStock ? "LOW"
                        : "OK",
                    expd || p.IsOutOfStock ? "red" : exps || p.IsLowStock ? "amber" : "green"),
            ], tone));
        }

        // This text is computed once and reused in both the Period line and the total row, so the
        // two always match.
        string tally2 = tally.Text;
        return new RegisterDocument(
            Title: "STOCK REGISTER",
            Subtitle: null,
            Period: $"{products.Count} products  ·  {tally2} in stock",
            Summary:
            [
                new SummaryBox("Total Products", Num(products.Count)),
                new SummaryBox("Out of Stock", Num(outs), outs > 0 ? "red" : null),
                new SummaryBox("Expiring (30d)", Num(expiring), expiring > 0 ? "amber" : null),
                new SummaryBox("Expired", Num(expired), expired > 0 ? "red" : null),
            ],
            Sections:
            [
                new RegisterSection(
                    Heading: null,
                    HeadingDetail: null,
                    HeadingTone: null,
                    Columns: ["#", "Product Name", "Technical Name", "Company", "Reg. No.", "Batch No.", "Qty", "Expiry", "Status"],
                    Rows: rows,
                    Total: [string.Empty, "TOTAL", string.Empty, string.Empty, string.Empty, string.Empty, tally2, string.Empty, string.Empty]),
            ],
            HasDeclaration: true);
    }

    // ---- BatchStockRegister --------------------------------------------------

    /// <summary>
    /// Batches grouped by product name. Products with an expired batch come first, then those with an
    /// expiring batch, then the rest, each group by name; batches within a product by expiry date.
    /// </summary>
    public static RegisterDocument BatchStockRegister(IReadOnlyList<ProductBatch> batches, DateTime now, int expiryDays)
    {
        // A null list throws; an empty list gives no groups and zero in every summary box.
        ArgumentNullException.ThrowIfNull(batches);

        // IsExpired is checked against the calendar date, while IsExpiringSoon receives the full
        // DateTime.
        var today = DateOnly.FromDateTime(now);
        int expCount = batches.Count(b => b.IsExpired(today));
        // Expired batches are excluded from nearCount, so they are not counted in both boxes.
        int nearCount = batches.Count(b => b.IsExpiringSoon(now, expiryDays) && !b.IsExpired(today));
        // A batch counts as active when it is not expired and its quantity is positive, so
        // expiring batches with stock still count as active.
        int activeCount = batches.Count(b => !b.IsExpired(today) && b.Quantity > 0m);
        string stockText = StockTally(batches);

        // Batches are grouped by exact product name, using the default case-sensitive string
        // equality, and null names share the "Unknown" key. orderedKeys records each name in the
        // order it is first seen.
        var grouped = new Dictionary<string, List<ProductBatch>>();
        var orderedKeys = new List<string>();
        foreach (var b in batches)
        {
            string name = b.ProductName ?? "Unknown";
            if (!grouped.TryGetValue(name, out var list))
            {
                grouped[name] = list = [];
                orderedKeys.Add(name);
            }
            list.Add(b);
        }
        foreach (var name in orderedKeys)
        {
            // Within a product, batches with a null Expiry go last. The rest are ordered by parsed
            // ExpiryDate, and text that does not parse sorts as DateTime.MaxValue.
            grouped[name] = grouped[name]
                .OrderBy(b => b.Expiry is null ? 1 : 0)
                .ThenBy(b => ReportText.Parse(b.ExpiryDate) ?? DateTime.MaxValue)
                .ToList();
        }

        // A product ranks 0 if any of its batches is expired, 1 if any is expiring soon, and 2
        // otherwise. Because rank 0 is tested first, a product with both kinds of batch ranks 0.
        // Names are then compared lower-cased and ordinally.
        var orderedNames = orderedKeys
            .OrderBy(k =>
            {
                var it = grouped[k];
                if (it.Any(x => x.IsExpired(today))) return 0;
                if (it.Any(x => x.IsExpiringSoon(now, expiryDays))) return 1;
                return 2;
            })
            .ThenBy(k => ReportText.Lower(k), StringComparer.Ordinal)
            .ToList();

        var rows = new List<RegisterRow>();
        // sr runs continuously across every product group rather than restarting for each product.
        // It drives both the # column and the zebra striping: odd numbers get "zebra", so rows 1,
        // 3 and 5 are striped.
        int sr = 1;

        foreach (var name in orderedNames)
        {
            var ub = grouped[name];
            for (int i = 0; i < ub.Count; i++)
            {
                var b = ub[i];
                bool expd = b.IsExpired(today);
                bool exps = b.IsExpiringSoon(now, expiryDays);
                string? tone = sr % 2 == 0 ? null : "zebra";
                if (exps) tone = "amber";
                if (expd) tone = "red";

                DateTime? exp = ReportText.Parse(b.ExpiryDate);
                // The product-level columns are filled only on a group's first batch row, and
                // later batches leave them blank so the product reads as one block. A null product
                // name shows Dash here even though the group key is "Unknown".
                bool first = i == 0;
                rows.Add(new RegisterRow(
                [
                    new RegisterCell(Num(sr)),
                    new RegisterCell(first ? b.ProductName ?? Dash : string.Empty),
                    new RegisterCell(first ? b.TechnicalName ?? Dash : string.Empty),
                    new RegisterCell(first ? b.Company ?? Dash : string.Empty),
                    new RegisterCell(first ? b.RegistrationNo ?? Dash : string.Empty, "blue"),
                    new RegisterCell(b.BatchNumber),
                    new RegisterCell(exp is { } ed ? ReportText.Date(ed) : Dash, expd ? "red" : exps ? "amber" : null),
                    new RegisterCell(ParchoonMath.RegisterQty(b.Quantity, b.PackSize, b.UnitType), b.Quantity <= 0m ? "red" : null),
                    new RegisterCell(
                        expd ? "EXPIRED" : exps ? "EXPIRING" : b.Quantity <= 0m ? "NIL" : "OK",
                        expd ? "red" : exps ? "amber" : b.Quantity <= 0m ? "red" : "green"),
                ], tone));
                // Incremented only after the row is built, so numbering and striping stay in step
                // with the rows list.
                sr++;
            }
        }

        // grouped.Count is the number of distinct product-name groups, not distinct product
        // records.
        return new RegisterDocument(
            Title: "BATCH-WISE STOCK REGISTER",
            Subtitle: null,
            Period: $"{batches.Count} batches  ·  {grouped.Count} products  ·  {stockText} in stock",
            Summary:
            [
                new SummaryBox("Products", Num(grouped.Count)),
                new SummaryBox("Total Batches", Num(batches.Count)),
                new SummaryBox("Active Batches", Num(activeCount)),
                new SummaryBox("Expiring (30d)", Num(nearCount), nearCount > 0 ? "amber" : null),
                new SummaryBox("Expired", Num(expCount), expCount > 0 ? "red" : null),
            ],
            Sections:
            [
                new RegisterSection(
                    Heading: null,
                    HeadingDetail: null,
                    HeadingTone: null,
                    Columns: ["#", "Product Name", "Technical Name", "Company", "Reg. No.", "Batch No.", "Expiry", "Qty", "Status"],
                    Rows: rows,
                    Total: [string.Empty, "TOTAL", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, stockText, string.Empty]),
            ],
            HasDeclaration: true);
    }

    // ---- ExpiryReport --------------------------------------------------------

    /// <summary>
    /// Two sections: already expired, then expiring within the warning window.
    /// </summary>
    public static RegisterDocument ExpiryReport(IReadOnlyList<ProductBatch> expired, IReadOnlyList<ProductBatch> expiring, int expiryDays)
    {
        // Both lists are required; either one may be empty.
        ArgumentNullException.ThrowIfNull(expired);
        ArgumentNullException.ThrowIfNull(expiring);

        // Empty sections are omitted.
        var sections = new List<RegisterSection>();

        // A section is added only when its list has batches. When both are empty, Sections is
        // empty and EmptyText carries the message instead.
        if (expired.Count > 0)
        {
            sections.Add(ExpirySection($"EXPIRED PRODUCTS — {expired.Count} batches", "red", expired));
        }

        if (expiring.Count > 0)
        {
            // The window shown comes from ExpiryRule.Days(expiryDays) rather than the raw
            // argument, and the same call feeds the Period line, so the heading and the period
            // agree.
            sections.Add(ExpirySection(
                $"EXPIRING WITHIN {Num(ExpiryRule.Days(expiryDays))} DAYS — {expiring.Count} batches",
                "amber",
                expiring));
        }

        return new RegisterDocument(
            Title: "EXPIRY REPORT",
            Subtitle: null,
            Period: $"{expired.Count} expired · {expiring.Count} expiring ({Num(ExpiryRule.Days(expiryDays))} days)",
            Summary: [],
            Sections: sections,
            HasDeclaration: false,
            EmptyText: expired.Count == 0 && expiring.Count == 0 ? "No expired or expiring products found." : null);
    }

    /// <summary>
    /// Builds one section with rows numbered from 1. Every expiry cell is tinted with the section's
    /// tone. The date is built directly from Day, Month and Year without zero padding, rather than
    /// through ReportText.Date. The quantity is rendered with includeBonus set to false, whereas
    /// the batch register uses RegisterQty's default.
    /// </summary>
    private static RegisterSection ExpirySection(string heading, string tone, IReadOnlyList<ProductBatch> batches)
    {
        return new RegisterSection(
            Heading: heading,
            HeadingDetail: null,
            HeadingTone: tone,
            Columns: ["#", "Product", "Technical Name", "Company", "Reg. No.", "Batch No.", "Expiry Date", "Unit", "Qty"],
            Rows: batches.Select((b, i) =>
            {
                DateTime? exp = ReportText.Parse(b.ExpiryDate);
                return new RegisterRow(
                [
                    new RegisterCell(Num(i + 1)),
                    new RegisterCell(b.ProductName ?? Dash),
                    new RegisterCell(b.TechnicalName ?? Dash),
                    new RegisterCell(b.Company ?? Dash),
                    new RegisterCell(b.RegistrationNo ?? Dash, "blue"),
                    new RegisterCell(b.BatchNumber, "blue"),
                    new RegisterCell(exp is { } ed ? $"{ed.Day}/{ed.Month}/{ed.Year}" : Dash, tone),
                    new RegisterCell(b.UnitType),
                    new RegisterCell(ParchoonMath.RegisterQty(b.Quantity, b.PackSize, b.UnitType, includeBonus: false)),
                ], RegisterTone.Stripe(i));
            }).ToList());
    }

    // ---- SalesRegister -------------------------------------------------------

    /// <summary>
    /// One row per invoice in date order. <c>symbol</c> is the currency symbol shown on amounts.
    /// </summary>
    public static RegisterDocument SalesRegister(
        IReadOnlyList<Sale> sales, DateTime from, DateTime to, DateTime now, string symbol = "Rs.", bool withWholesale = false)
    {
        // A null list throws; an empty list gives zero amounts and no rows.
        ArgumentNullException.ThrowIfNull(sales);

        // Each sum starts at 0.0 and adds Dec.ToReal of every sale, so the boxes are double totals
        // shown through ReportText.ShortAmount.
        double total = sales.Aggregate(0.0, (s, e) => s + Dec.ToReal(e.Total));
        double paid = sales.Aggregate(0.0, (s, e) => s + Dec.ToReal(e.PaidAmount));
        double bal = sales.Aggregate(0.0, (s, e) => s + Dec.ToReal(e.Balance));
        // One tally across every item of every sale, used for both the Period line and the total
        // row's Qty cell.
        string tally = UnitTally.Of(sales.SelectMany(s => s.Items));

        // Only a SaleType of exactly "Cash" (case-sensitive) counts as cash, and every other value
        // counts as credit. Wholesale sales are counted in one of the two as well, so Cash plus
        // Credit always equals Invoices.
        int cash = sales.Count(s => s.SaleType == "Cash");
        int credit = sales.Count - cash;

        // Sales are sorted with the same ReportText.ParseOrNow call, given the same now, that
        // fills each row's date cell, so the displayed dates follow the sort order.
        var ordered = sales.OrderBy(s => ReportText.ParseOrNow(s.SaleDate, now)).ToList();
        var rows = new List<RegisterRow>();

        for (int i = 0; i < ordered.Count; i++)
        {
            var s = ordered[i];
            // Only the first two product names are listed, and the rest are summarised. For
            // example, five items show two names followed by "  +3 more". Repeated products are
            // listed as many times as they appear.
            var names = s.Items.Select(it => it.ProductName).ToList();
            string products = string.Join(", ", names.Take(2));
            string more = names.Count > 2 ? $"  +{names.Count - 2} more" : string.Empty;

            // The date and time share one cell, separated by a newline.
            DateTime sa = ReportText.ParseOrNow(s.SaleDate, now);
            rows.Add(new RegisterRow(
            [
                new RegisterCell(Num(i + 1)),
                new RegisterCell(s.InvoiceNumber),
                new RegisterCell(ReportText.Date(sa) + "\n" + ReportText.Time(sa)),
                new RegisterCell(s.CustomerName ?? "Walk-in Customer"),
                new RegisterCell(s.CustomerPhone ?? Dash),
                new RegisterCell(products + more),
                new RegisterCell(UnitTally.Of(s.Items)),
                TypeCell(s),
            ], RegisterTone.Stripe(i)));
        }

        // The count boxes come first. The optional Wholesale count is appended only when requested
        // and is spread in ahead of the three money boxes.
        var summary = new List<SummaryBox>
        {
            new("Invoices", Num(sales.Count)),
            new("Cash", Num(cash)),
            new("Credit", Num(credit)),
        };
        if (withWholesale)
        {
            summary.Add(new SummaryBox("Wholesale", Num(sales.Count(s => s.IsWholesale)), "blue"));
        }

        // The subtitle always shows both dates, even when the range is a single day.
        return new RegisterDocument(
            Title: "SALES REGISTER",
            Subtitle: ReportText.Date(from) + " — " + ReportText.Date(to),
            Period: $"{sales.Count} invoices{(withWholesale ? " (retail and wholesale)" : string.Empty)}  ·  {tally} sold",
            Summary:
            [
                .. summary,
                new SummaryBox("Total Amount", symbol + " " + ReportText.ShortAmount(total)),
                new SummaryBox("Collected", symbol + " " + ReportText.ShortAmount(paid)),
                new SummaryBox("Pending", symbol + " " + ReportText.ShortAmount(bal), bal > 0 ? "red" : null),
            ],
            Sections:
            [
                new RegisterSection(
                    Heading: null,
                    HeadingDetail: null,
                    HeadingTone: null,
                    Columns: ["#", "Invoice #", "Date & Time", "Customer", "Phone", "Products Sold", "Qty", "Type"],
                    Rows: rows,
                    Total: [string.Empty, "TOTAL", string.Empty, $"{sales.Count} invoices", string.Empty, string.Empty, tally, string.Empty]),
            ],
            HasDeclaration: true);
    }

    // ---- PurchaseRegister ----------------------------------------------------

    /// <summary>
    /// One row per received item, in purchase date order; a purchase without items gets a single
    /// placeholder row. No monetary summary box.
    /// </summary>
    public static RegisterDocument PurchaseRegister(
        IReadOnlyList<Purchase> purchases, DateTime from, DateTime to, DateTime now)
    {
        // A null list throws; an empty list gives no rows and zero in every box.
        ArgumentNullException.ThrowIfNull(purchases);

        var ordered = purchases.OrderBy(p => ReportText.ParseOrNow(p.PurchaseDate, now)).ToList();

        // Distinct suppliers are counted ordinally, and every purchase without a supplier name
        // folds into one "Unknown" entry.
        int suppliers = purchases.Select(p => p.SupplierName ?? "Unknown").Distinct(StringComparer.Ordinal).Count();
        // Purchases with no items add nothing here but still get a placeholder row below.
        int items = purchases.Sum(p => p.Items.Count);

        // Passes default as the fourth AddStock argument, where StockRegister passes the product's
        // BagWeightKg.
        var tally = new UnitTally();
        foreach (var it in purchases.SelectMany(p => p.Items))
        {
            tally.AddStock(it.Quantity, it.UnitType, it.PackSize, default);
        }

        var rows = new List<RegisterRow>();
        // sr numbers rows, not purchases, and continues across purchases. Odd values are striped.
        int sr = 1;

        foreach (var p in ordered)
        {
            string date = ReportText.Date(ReportText.ParseOrNow(p.PurchaseDate, now));

            // An item-less purchase still shows its date, supplier and bill number, with Dash in
            // every item column, and it uses up one serial number.
            if (p.Items.Count == 0)
            {
                rows.Add(new RegisterRow(
                [
                    new RegisterCell(Num(sr)),
                    new RegisterCell(date),
                    new RegisterCell(p.SupplierName ?? Dash),
                    new RegisterCell(p.SupplierInvoiceNo ?? Dash),
                    new RegisterCell(Dash),
                    new RegisterCell(Dash),
                    new RegisterCell(Dash),
                    new RegisterCell(Dash),
                    new RegisterCell(Dash),
                ], sr % 2 == 0 ? null : "zebra"));
                sr++;
                continue;
            }

            // The purchase-level columns are filled only on the first item row, so the following
            // items read as part of the same bill.
            for (int i = 0; i < p.Items.Count; i++)
            {
                var it = p.Items[i];
                DateTime? expiry = ReportText.Parse(it.ExpiryDateText);
                // An expiry that does not parse counts as not expired. Otherwise both dates are
                // reduced to DateOnly before ExpiryRule.IsExpired compares them, and an expired
                // item turns the whole row red instead of striped.
                bool expired = expiry is { } ed && Stock.ExpiryRule.IsExpired(DateOnly.FromDateTime(ed), DateOnly.FromDateTime(now));

                rows.Add(new RegisterRow(
                [
                    new RegisterCell(Num(sr)),
                    new RegisterCell(i == 0 ? date : string.Empty),
                    new RegisterCell(i == 0 ? p.SupplierName ?? Dash : string.Empty),
                    new RegisterCell(i == 0 ? p.SupplierInvoiceNo ?? Dash : string.Empty),
                    new RegisterCell(it.ProductName ?? Dash),
                    new RegisterCell(it.PackSize ?? Dash),
                    new RegisterCell(it.BatchNumber ?? Dash),
                    new RegisterCell(expiry is { } ed2 ? ReportText.Date(ed2) : Dash, expired ? "red" : null),
                    new RegisterCell(ParchoonMath.RegisterQty(it.Quantity, it.PackSize, it.UnitType)),
                ], expired ? "red" : sr % 2 == 0 ? null : "zebra"));
                sr++;
            }
        }

        // The total row puts the item count under Product and the quantity tally under Qty.
        return new RegisterDocument(
            Title: "PURCHASE REGISTER",
            Subtitle: ReportText.Date(from) + " — " + ReportText.Date(to),
            Period: $"{purchases.Count} consignments  ·  {items} items received",
            Summary:
            [
                new SummaryBox("Consignments", Num(purchases.Count)),
                new SummaryBox("Suppliers", Num(suppliers)),
                new SummaryBox("Items Received", Num(items)),
            ],
            Sections:
            [
                new RegisterSection(
                    Heading: null,
                    HeadingDetail: null,
                    HeadingTone: null,
                    Columns: ["#", "Date", "Supplier", "Bill No.", "Product", "Pack Size", "Batch No.", "Expiry", "Qty"],
                    Rows: rows,
                    Total: [string.Empty, "TOTAL", string.Empty, string.Empty, $"{items} items", string.Empty, string.Empty, string.Empty, tally.Text]),
            ],
            HasDeclaration: true);
    }

    // ---- CompanyStock --------------------------------------------------------

    /// <summary>
    /// A company summary table followed by one section of batches per company.
    /// </summary>
    public static RegisterDocument CompanyStock(IReadOnlyList<ProductBatch> batches, DateTime now, int expiryDays)
    {
        // A null list throws; an empty list yields an empty summary table and no company sections.
        ArgumentNullException.ThrowIfNull(batches);

        var today = DateOnly.FromDateTime(now);
        // Batches without a company are grouped under UnknownCompany.
        var byCompany = GroupByCompany(batches);
        // Names are sorted ordinally, so uppercase letters come before lowercase. UnknownCompany
        // starts with an em dash, which ordinal order places after names that begin with ASCII
        // letters or digits.
        var orderedNames = byCompany.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

        // Products are counted as distinct ProductName values within the company, with null
        // counted as one value.
        var companyRows = orderedNames.Select((name, i) =>
        {
            var ubs = byCompany[name];
            int prods = ubs.Select(b => b.ProductName).Distinct().Count();
            return new RegisterRow(
            [
                new RegisterCell(Num(i + 1)),
                new RegisterCell(name),
                new RegisterCell(Num(prods)),
                new RegisterCell(Num(ubs.Count)),
                new RegisterCell(StockTally(ubs)),
            ], RegisterTone.Stripe(i));
        }).ToList();

        // The first section is the company summary. Its grand total counts distinct product names
        // across all batches, so a product stocked by two companies counts once there but once in
        // each company row.
        var sections = new List<RegisterSection>
        {
            new(
                Heading: null,
                HeadingDetail: null,
                HeadingTone: null,
                Columns: ["#", "Company / Manufacturer", "Products", "Batches", "Total Qty"],
                Rows: companyRows,
                Total: [string.Empty, "GRAND TOTAL", Num(batches.Select(b => b.ProductName).Distinct().Count()), Num(batches.Count), StockTally(batches)])
        };

        // Company sections follow the same order as the summary rows. Within a section, batches
        // keep their input order and are numbered from 1.
        foreach (var name in orderedNames)
        {
            var compBatches = byCompany[name];
            sections.Add(new RegisterSection(
                Heading: name,
                HeadingDetail: $"{compBatches.Count} batches · {StockTally(compBatches)}",
                HeadingTone: "blue",
                Columns: ["#", "Product", "Technical Name", "Reg. No.", "Batch No.", "Unit", "Qty", "Expiry"],
                Rows: compBatches.Select((b, i) =>
                {
                    DateTime? exp = ReportText.Parse(b.ExpiryDate);
                    bool expd = b.IsExpired(today);
                    bool exps = b.IsExpiringSoon(now, expiryDays);
                    return new RegisterRow(
                    [
                        new RegisterCell(Num(i + 1)),
                        new RegisterCell(b.ProductName ?? Dash),
                        new RegisterCell(b.TechnicalName ?? Dash),
                        new RegisterCell(b.RegistrationNo ?? Dash),
                        new RegisterCell(b.BatchNumber, "blue"),
                        new RegisterCell(b.UnitType),
                        new RegisterCell(ParchoonMath.RegisterQty(b.Quantity, b.PackSize, b.UnitType, includeBonus: false)),
                        new RegisterCell(exp is { } ed ? ReportText.Date(ed) : Dash, expd ? "red" : exps ? "amber" : null),
                    ], RegisterTone.Stripe(i));
                }).ToList()));
        }

        return new RegisterDocument(
            Title: "COMPANY-WISE STOCK REPORT", Subtitle: null,
            Period: $"{orderedNames.Count} companies · {batches.Count} batches",
            Summary: [], Sections: sections, HasDeclaration: false);
    }

    /// <summary>
    /// Sums the quantities of every batch into one UnitTally, passing default as the fourth
    /// argument, and returns its rendered text.
    /// </summary>
    internal static string StockTally(IEnumerable<ProductBatch> batches)
    {
        var tally = new UnitTally();
        foreach (var b in batches)
        {
            tally.AddStock(b.Quantity, b.UnitType, b.PackSize, default);
        }
        return tally.Text;
    }

    /// <summary>
    /// Groups batches under their Company name compared ordinally, with null under UnknownCompany.
    /// Each list keeps input order, and callers sort the keys themselves.
    /// </summary>
    internal static Dictionary<string, List<ProductBatch>> GroupByCompany(IEnumerable<ProductBatch> batches)
    {
        var map = new Dictionary<string, List<ProductBatch>>(StringComparer.Ordinal);
        foreach (var b in batches)
        {
            string name = b.Company ?? UnknownCompany;
            if (!map.TryGetValue(name, out var list))
            {
                map[name] = list = [];
            }
            list.Add(b);
        }
        return map;
    }
    public const string CompanyBreakdownHeading = "DETAILED BREAKDOWN BY COMPANY";
    /// <summary>
    /// Group key and heading used for batches whose Company is null.
    /// </summary>
    public const string UnknownCompany = "— Unknown —";

    // ---- DailySalesReport ----------------------------------------------------

    /// <summary>
    /// Invoice list plus a product-wise breakdown ordered by amount. A same-day range shows the
    /// single date as subtitle, otherwise both dates joined with a spaced dash.
    /// </summary>
    public static RegisterDocument DailySalesReport(
        IReadOnlyList<Sale> sales, DateTime from, DateTime to, DateTime now,
        string symbol = "Rs.", bool withWholesale = false)
    {
        // A null list throws. An empty list gives an invoice section with only a total row and no
        // breakdown section.
        ArgumentNullException.ThrowIfNull(sales);

        double total = sales.Aggregate(0.0, (a, e) => a + Dec.ToReal(e.Total));
        double paid = sales.Aggregate(0.0, (a, e) => a + Dec.ToReal(e.PaidAmount));
        double bal = sales.Aggregate(0.0, (a, e) => a + Dec.ToReal(e.Balance));
        // Cash sums the totals of sales typed exactly "Cash", and credit sums every other type, so
        // cash plus credit equals total.
        double cash = sales.Where(s => s.SaleType == "Cash").Aggregate(0.0, (a, e) => a + Dec.ToReal(e.Total));
        double credit = sales.Where(s => s.SaleType != "Cash").Aggregate(0.0, (a, e) => a + Dec.ToReal(e.Total));

        // Both maps are keyed on the (ProductId, ProductName) pair, so one id sold under two names
        // makes two breakdown rows. first records keys in first-seen order.
        var productQty = new Dictionary<(long Id, string Name), UnitTally>();
        var productAmt = new Dictionary<(long Id, string Name), double>();
        var first = new List<(long Id, string Name)>();

        foreach (var s in sales)
        {
            foreach (var it in s.Items)
            {
                var key = (it.ProductId, it.ProductName);
                // The first time a pair is seen, its order entry, tally and amount are created
                // together, so the three collections always share the same keys.
                if (!productQty.ContainsKey(key))
                {
                    first.Add(key);
                    productQty[key] = new UnitTally();
                    productAmt[key] = 0.0;
                }
                productQty[key].Add(it);
                productAmt[key] += Dec.ToReal(it.Total);
            }
        }

        // Products are ordered by amount, largest first. The sort is stable, so ties keep
        // first-seen order: A at 500, B at 800 and C at 500 become B, A, C.
        var topProducts = first.OrderByDescending(n => productAmt[n]).ToList();

        // Invoices stay in input order; unlike SalesRegister, they are not sorted by date. A row
        // with a positive balance is tinted amber. Otherwise the balance shows a muted dash and
        // the row uses the normal stripe. Amounts are rounded to whole units.
        var mainRows = sales.Select((s, i) =>
        {
            double bl = Dec.ToReal(s.Balance);
            return new RegisterRow(
            [
                new RegisterCell(Num(i + 1)),
                new RegisterCell(s.InvoiceNumber),
                new RegisterCell(ReportText.Time(ReportText.ParseOrNow(s.SaleDate, now))),
                new RegisterCell(s.CustomerName ?? "Walk-in"),
                new RegisterCell(s.CustomerPhone ?? "—"),
                TypeCell(s),
                new RegisterCell(symbol + " " + ReportText.Fixed(Dec.ToReal(s.Total), 0)),
                new RegisterCell(symbol + " " + ReportText.Fixed(Dec.ToReal(s.PaidAmount), 0), "green"),
                new RegisterCell(bl > 0 ? symbol + " " + ReportText.Fixed(bl, 0) : "—", bl > 0 ? "red" : "muted"),
            ], bl > 0 ? "amber" : RegisterTone.Stripe(i));
        }).ToList();

        var sections = new List<RegisterSection>
        {
            new(
                Heading: "INVOICE LIST",
                HeadingDetail: null,
                HeadingTone: "green",
                Columns: ["#", "Invoice #", "Time", "Customer", "Phone", "Type", "Total", "Paid", "Balance"],
                Rows: mainRows,
                Total: [string.Empty, "TOTAL", string.Empty, string.Empty, string.Empty, string.Empty,
                    symbol + " " + ReportText.Fixed(total, 0), symbol + " " + ReportText.Fixed(paid, 0), symbol + " " + ReportText.Fixed(bal, 0)]),
        };

        // The breakdown section is added only when at least one sale has items.
        if (topProducts.Count > 0)
        {
            sections.Add(new RegisterSection(
                Heading: "PRODUCT-WISE SALES BREAKDOWN",
                HeadingDetail: null,
                HeadingTone: "green",
                Columns: ["#", "Product Name", "Qty Sold", "Amount"],
                Rows: topProducts.Select((n, i) => new RegisterRow(
                [
                    new RegisterCell(Num(i + 1)),
                    new RegisterCell(n.Name),
                    new RegisterCell(productQty[n].Text),
                    new RegisterCell(symbol + " " + ReportText.Fixed(productAmt[n], 0)),
                ], RegisterTone.Stripe(i))).ToList()));
        }

        // Only the date parts are compared, so a range from morning to evening of one day shows a
        // single date.
        string label = from.Date == to.Date
            ? ReportText.Date(from)
            : ReportText.Date(from) + " — " + ReportText.Date(to);

        // The Period slot carries the wholesale note, or null.
        string? sub = withWholesale ? "Retail and wholesale bills" : null;

        // Box order is invoices, cash, credit, the optional wholesale box, then total, collected
        // and pending. Pending is green unless the balance is positive.
        var summary = new List<SummaryBox>
        {
            new("Total Invoices", Num(sales.Count)),
            new("Cash", symbol + " " + ReportText.ShortAmount(cash)),
            new("Credit", symbol + " " + ReportText.ShortAmount(credit)),
        };
        summary.AddRange(WholesaleBox(sales, symbol, withWholesale));
        summary.Add(new SummaryBox("Total Amount", symbol + " " + ReportText.ShortAmount(total)));
        summary.Add(new SummaryBox("Collected", symbol + " " + ReportText.ShortAmount(paid)));
        summary.Add(new SummaryBox("Pending", symbol + " " + ReportText.ShortAmount(bal), bal > 0 ? "red" : "green"));

        return new RegisterDocument(
            Title: "DAILY SALES REPORT",
            Subtitle: label,
            Period: sub,
            Summary: summary,
            Sections: sections,
            HasDeclaration: false);
    }

    /// <summary>
    /// Returns no box unless requested; otherwise returns one box summing the totals of sales
    /// marked IsWholesale.
    /// </summary>
    private static IEnumerable<SummaryBox> WholesaleBox(IReadOnlyList<Sale> sales, string symbol, bool withWholesale)
    {
        if (!withWholesale)
        {
            return [];
        }

        double wholesale = sales.Where(s => s.IsWholesale).Aggregate(0.0, (a, e) => a + Dec.ToReal(e.Total));
        return [new SummaryBox("Wholesale", symbol + " " + ReportText.ShortAmount(wholesale), "blue")];
    }

    /// <summary>Sale type cell: wholesale in blue, cash in green, anything else in amber.</summary>
    internal static RegisterCell TypeCell(Sale s) => s.IsWholesale
        ? new RegisterCell("Wholesale " + s.SaleType, "blue")
        : new RegisterCell(s.SaleType, s.SaleType == "Cash" ? "green" : "amber");

    /// <summary>
    /// Formats with the invariant culture, so counts do not depend on the current thread culture.
    /// </summary>
    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}
