/*
 * Reads the rows of an already loaded sheet and turns each one into an import candidate for a
 * product, customer or supplier, marking it as a new record, a duplicate of an existing record, or
 * an error, with the reasons attached. Each Parse method first refuses the whole sheet if it
 * carries an error or lacks its key column. It then indexes the existing records by normalised
 * keys and walks the rows in order, remembering the keys already seen in the file so that a later
 * repeat is reported against the row that came first. Shared helpers build those keys (trimmed,
 * lower-cased names and digits-only phones) and read numeric cells, adding non-fatal issues to
 * each row's list. The result is an ImportPreview that the methods only build and return.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Interop.Xlsx;

namespace QuavaRix.Interop.Import;

/// <summary>
/// Turns a sheet row into a candidate — a <see cref="ProductImport"/> or a party form —
/// decides whether it is new, an update or a mistake, and says why.
/// </summary>
/// <remarks>
/// <para>Nothing here touches the catalogue:
/// the whole thing can be built, shown and cancelled without the shop noticing.</para>
/// </remarks>
public static partial class ImportParser
{
    /// <summary>
    /// The unit names a product may carry. ParseProducts maps an incoming unit onto one of these:
    /// first by exact match, then case-insensitively, with "Litre" first turned into "Liter".
    /// Anything else becomes "Nos" and gets an issue.
    /// </summary>
    public static readonly IReadOnlyList<string> UnitTypes
        = ["ML", "Liter", "Gram", "Kg", "Bottle", "Can", "Box", "Bag", "Pkt", "Nos", "Bundle"];

    // ---- products ---------------------------------------------------------

    public static ImportPreview<ProductImport> ParseProducts(
        SheetData sheet, string fileName,
        IReadOnlyList<Product> existing, IReadOnlyList<Category> categories)
    {
        // A sheet-level error gives a preview with no rows and that error as its only message. The
        // `!` relies on Error being set whenever HasError is true.
        if (sheet.HasError)
        {
            return new ImportPreview<ProductImport>(
                ImportEntity.Product, fileName, [], [sheet.Error!]);
        }

        // The name may sit under either key. Without one of them no row can be identified, so the
        // whole sheet is refused rather than every row failing.
        if (!sheet.Has("productname") && !sheet.Has("name"))
        {
            return new ImportPreview<ProductImport>(ImportEntity.Product, fileName, [],
                ["This sheet has no \"Product Name\" column. " +
                 "Download the template to see the columns QuavaRix expects."]);
        }

        // Barcode keys are trimmed and lower-cased, so a row's barcode matches regardless of case.
        // When several existing products share a key, the later assignment overwrites, so the last
        // one in the list wins.
        var byBarcode = new Dictionary<string, Product>(StringComparer.Ordinal);
        var byNameCompany = new Dictionary<string, Product>(StringComparer.Ordinal);
        foreach (var p in existing)
        {
            var barcode = p.Barcode is null ? null : DartText.Trim(p.Barcode);
            // Products with no barcode, or a blank one, are indexed only by name and company.
            if (!string.IsNullOrEmpty(barcode)) byBarcode[barcode.ToLowerInvariant()] = p;
            byNameCompany[NameCompanyKey(p.Name, p.Company)] = p;
        }
        var categoryByName = new Dictionary<string, Category>(StringComparer.Ordinal);
        // Categories are looked up by lower-cased name. A later category with the same trimmed,
        // lower-cased name replaces an earlier one.
        foreach (var c in categories) categoryByName[DartText.Trim(c.Name).ToLowerInvariant()] = c;

        // Both maps hold the sheet row number of the first row that used a key, so the duplicate
        // messages can point the user at it.
        var seenBarcode = new Dictionary<string, int>(StringComparer.Ordinal);
        var seenName = new Dictionary<string, int>(StringComparer.Ordinal);
        var results = new List<ParsedRow<ProductImport>>();

        for (var index = 0; index < sheet.Rows.Count; index++)
        {
            var row = sheet.Rows[index];
            // RowNumbers runs parallel to Rows and gives the row number the user sees in the
            // sheet, which is not the loop index.
            var at = sheet.RowNumbers[index];
            var issues = new List<ImportIssue>();

            var name = (Cell(row, "productname") ?? Cell(row, "name"))?.AsText();
            // Example and total rows are dropped without adding any result, so they never show up
            // in the preview.
            if (ImportEntities.IsExampleRow(name) || ImportEntities.IsTotalRow(name, sheet.LeadCell(index)))
            {
                continue;
            }
            // With no name there is nothing to build, so the error row carries a null candidate.
            if (name is null)
            {
                results.Add(new(at, null, RowStatus.Error,
                    [new ImportIssue("Product Name", "Product Name is empty", Fatal: true)]));
                continue;
            }

            var company = Cell(row, "company")?.AsText();
            var barcode = Cell(row, "barcode")?.AsText();

            long? categoryId = null;
            var categoryName = Cell(row, "category")?.AsText();
            if (categoryName is not null)
            {
                // An unknown category is not fatal. CategoryId stays null while CategoryName keeps
                // the typed text, and the issue text may be rewritten further down for updates.
                if (categoryByName.TryGetValue(categoryName.ToLowerInvariant(), out var found))
                {
                    categoryId = found.Id;
                }
                else
                {
                    issues.Add(new ImportIssue("Category", $"Category \"{categoryName}\" does not exist — left blank"));
                }
            }

            // If neither unit column is present, the unit defaults to "Nos". For example, "kg"
            // fails the ordinal check and the case-insensitive pass turns it into "Kg"; "LITRE"
            // becomes "Liter"; "Tin" raises an issue and becomes "Nos".
            var unit = Cell(row, "unit")?.AsText() ?? Cell(row, "unittype")?.AsText() ?? "Nos";
            if (string.Equals(unit, "Litre", StringComparison.OrdinalIgnoreCase)) unit = "Liter";
            if (!UnitTypes.Contains(unit, StringComparer.Ordinal))
            {
                var canonical = UnitTypes.FirstOrDefault(u => u.ToLowerInvariant() == unit.ToLowerInvariant());
                if (canonical is not null) unit = canonical;
                else
                {
                    issues.Add(new ImportIssue("Unit", $"Unit \"{unit}\" not recognised — using Nos"));
                    unit = "Nos";
                }
            }

            // A missing or non-numeric cell makes Number return null, so the `??` default applies.
            // Min Qty passes 10 as the fallback so that its message says "using 10", matching the
            // `?? 10`. A negative Min Qty still comes back as 0, not 10.
            var quantity = Number(Cell(row, "openingquantity") ?? Cell(row, "quantity"),
                "Opening Quantity", issues) ?? 0;
            var minQty = Number(Cell(row, "minqty") ?? Cell(row, "minquantity"), "Min Qty", issues, 10) ?? 10;
            var purchase = Number(Cell(row, "purchaseprice"), "Purchase Price", issues) ?? 0;
            var sale = Number(Cell(row, "saleprice"), "Sale Price", issues) ?? 0;
            var credit = Number(Cell(row, "creditprice"), "Credit Price", issues) ?? 0;

            DateOnly? expiry = null;
            var expiryCell = Cell(row, "expirydate");
            if (expiryCell is not null)
            {
                // A cell that reads as a date is used directly. One that holds unreadable text
                // adds an issue. One that gives neither a date nor text leaves the expiry blank
                // with no issue.
                expiry = expiryCell.AsDate();
                if (expiry is null && expiryCell.AsText() is { } text)
                {
                    issues.Add(new ImportIssue("Expiry Date",
                        $"Expiry \"{text}\" not understood — left blank. Use 2027-06-30."));
                }
            }

            // The candidate is built whatever issues have been found so far, so the preview can
            // show the row's values next to its problems. Bag weight is read with AsNumber
            // directly rather than through Number, so it adds no issue to the row.
            var candidate = new ProductImport
            {
                Name = name,
                Company = company,
                CategoryId = categoryId,
                CategoryName = categoryName,
                ProductType = Cell(row, "producttype")?.AsText(),
                TechnicalName = Cell(row, "technicalname")?.AsText(),
                FormulationType = Cell(row, "formulation")?.AsText() ?? Cell(row, "formulationtype")?.AsText(),
                RegistrationNo = Cell(row, "registrationno")?.AsText(),
                Barcode = barcode,
                UnitType = unit,
                BagWeightKg = Money(Cell(row, "bagweightkg")?.AsNumber()
                                    ?? Cell(row, "bagweight")?.AsNumber() ?? 0),
                Quantity = Money(quantity),
                MinQuantity = Money(minQty),
                PurchasePrice = Money(purchase),
                SalePrice = Money(sale),
                CreditPrice = Money(credit),
                BatchNumber = Cell(row, "batchnumber")?.AsText(),
                ExpiryDate = expiry,
                Description = Cell(row, "description")?.AsText(),
            };

            // A repeated barcode is unusable as a key and is usually a copy-paste slip —
            // two rows for the same product, distinguished only by name (rough-edges Reg-32).
            if (barcode is not null)
            {
                // The in-file barcode check is case-insensitive, like the lookup against existing
                // products. The repeated row becomes an error that keeps its earlier issues and
                // adds a fatal one; the first row is left as it is.
                var key = barcode.ToLowerInvariant();
                if (seenBarcode.TryGetValue(key, out var first))
                {
                    results.Add(new(at, candidate, RowStatus.Error, [
                        .. issues,
                        new ImportIssue("Barcode", $"Barcode {barcode} is already used by row {first} of this file", Fatal: true),
                    ]));
                    continue;
                }
                // The row number is recorded only for the first use of a barcode, so every later
                // repeat cites that same row.
                seenBarcode[key] = at;
            }

            // The same product once with a barcode and again without is the other common
            // shape of that mistake, and it would otherwise import as two products.
            var nameCompanyKey = NameCompanyKey(name, company);
            // The name check runs only for rows without a barcode, but every row that gets this
            // far records its name. For example, row 5 "Urea" with no barcode passes, row 7 "Urea"
            // with a barcode passes and records row 7, and row 9 "Urea" with no barcode fails,
            // citing row 7.
            if (barcode is null && seenName.TryGetValue(nameCompanyKey, out var firstByName))
            {
                results.Add(new(at, candidate, RowStatus.Error, [
                    .. issues,
                    new ImportIssue("Product Name", $"The same product appears on row {firstByName} of this file",
                        Fatal: true),
                ]));
                continue;
            }
            seenName[nameCompanyKey] = at;

            Product? match = null;
            string? reason = null;
            // A barcode match takes priority. The name and company index is consulted only when
            // there is no barcode, or when the barcode is not on file.
            if (barcode is not null && byBarcode.TryGetValue(barcode.ToLowerInvariant(), out var byCode))
            {
                match = byCode;
                reason = $"Barcode {barcode} already exists";
            }
            match ??= byNameCompany.GetValueOrDefault(nameCompanyKey);
            // `??=` keeps the barcode reason when the barcode matched. Otherwise the reason comes
            // from the name match, and names the company only when the row has one.
            reason ??= match is null ? null
                : $"A product named \"{name}\"{(company is null ? string.Empty : $" from {company}")} already exists";

            // Say plainly that the category fell away rather than leaving the row looking
            // complete: an update never unsets it, and the cashier is left to wonder why.
            if (match is not null && categoryId is null)
            {
                // This only rewrites an existing Category issue, which exists only when a category
                // name was given and not found. A row with no category column gets no message.
                var i = issues.FindIndex(x => x.Field == "Category");
                if (i >= 0)
                {
                    issues[i] = new ImportIssue("Category",
                        $"Category \"{categoryName}\" does not exist — an update keeps the product's own");
                }
            }

            // A Duplicate row carries the matched record's id and the reason, so the row can be
            // applied as an update to that record.
            results.Add(new ParsedRow<ProductImport>(at, candidate,
                match is null ? RowStatus.NewRecord : RowStatus.Duplicate, issues, match?.Id, reason));
        }

        // Problems with individual rows live on the rows, so the sheet-level message list is empty
        // here.
        return new ImportPreview<ProductImport>(ImportEntity.Product, fileName, results, []);
    }

    // ---- parties ----------------------------------------------------------

    public static ImportPreview<CustomerForm> ParseCustomers(
        SheetData sheet, string fileName, IReadOnlyList<Customer> existing)
    {
        if (sheet.HasError)
        {
            return new ImportPreview<CustomerForm>(ImportEntity.Customer, fileName, [], [sheet.Error!]);
        }
        if (!sheet.Has("name") && !sheet.Has("customername"))
        {
            return new ImportPreview<CustomerForm>(ImportEntity.Customer, fileName, [],
                ["This sheet has no \"Name\" column. " +
                 "Download the template to see the columns QuavaRix expects."]);
        }

        // Customers are indexed both by name plus phone digits and by name alone. See Index.
        var (byNamePhone, byName) = Index(existing, c => c.Name, c => c.Phone);
        // Keys have the form lower-cased name, "|", then phone digits. For example, "Ali Khan"
        // with "0300-1234567" gives "ali khan|03001234567", and two rows with the same name and no
        // phone both give "ali khan|" and collide.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var results = new List<ParsedRow<CustomerForm>>();

        for (var index = 0; index < sheet.Rows.Count; index++)
        {
            var row = sheet.Rows[index];
            var at = sheet.RowNumbers[index];
            var issues = new List<ImportIssue>();

            var name = (Cell(row, "name") ?? Cell(row, "customername"))?.AsText();
            // Only example rows are skipped for customers; the total-row check that products use
            // is not applied.
            if (ImportEntities.IsExampleRow(name)) continue;
            if (name is null)
            {
                results.Add(new(at, null, RowStatus.Error,
                    [new ImportIssue("Name", "Name is empty", Fatal: true)]));
                continue;
            }

            var phone = Cell(row, "phone")?.AsText();
            // #46: Excel turns a phone number into a number and shows it with thousands
            // separators — reading that as a number invited a hundred-million-rupee credit limit.
            // Those fields are text; only the money genuinely must be one.
            var opening = Money(Number(Cell(row, "openingbalance"), "Opening Balance", issues) ?? 0);

            // Balance starts equal to the opening balance.
            var candidate = new CustomerForm(
                Name: name,
                FatherName: Cell(row, "fathername")?.AsText(),
                Phone: phone,
                Phone2: Cell(row, "phone2")?.AsText(),
                Cnic: Cell(row, "cnic")?.AsText(),
                Address: Cell(row, "address")?.AsText(),
                Village: Cell(row, "village")?.AsText(),
                City: Cell(row, "city")?.AsText(),
                OpeningBalance: opening,
                CreditLimit: Money(Number(Cell(row, "creditlimit"), "Credit Limit", issues) ?? 0),
                Notes: Cell(row, "notes")?.AsText(),
                Balance: opening);

            // The row's name is lower-cased here but not trimmed, while the existing records'
            // names are trimmed in Index.
            var nameKey = name.ToLowerInvariant();
            var phoneKey = Digits(phone);
            if (seen.TryGetValue(nameKey + "|" + phoneKey, out var first))
            {
                results.Add(new(at, candidate, RowStatus.Error, [
                    .. issues,
                    new ImportIssue("Name", $"The same customer appears on row {first} of this file", Fatal: true),
                ]));
                continue;
            }
            seen[nameKey + "|" + phoneKey] = at;

            Customer? match = null;
            string? reason = null;
            // An exact match needs phone digits on the row. Without them, or when no exact match
            // exists, the first existing customer with that name is taken, in the order of the
            // existing list.
            if (phoneKey.Length > 0 && byNamePhone.TryGetValue(nameKey + "|" + phoneKey, out var exact))
            {
                match = exact;
                reason = "Same name and phone already on file";
            }
            else if (byName.TryGetValue(nameKey, out var sameName) && sameName.Count > 0)
            {
                match = sameName[0];
                // The wording mentions a different phone only when both the row and the matched
                // customer have phone digits.
                reason = Digits(match.Phone).Length == 0 || phoneKey.Length == 0
                    ? $"A customer named \"{name}\" already exists"
                    : $"A customer named \"{name}\" exists with a different phone ({match.Phone})";
            }

            // The warning is non-fatal and the candidate still carries the opening balance.
            if (match is not null && opening != 0m)
            {
                issues.Add(new ImportIssue("Opening Balance",
                    "Opening balance is ignored when updating — it would change the live udhaar balance",
                    Fatal: false));
            }

            results.Add(new ParsedRow<CustomerForm>(at, candidate,
                match is null ? RowStatus.NewRecord : RowStatus.Duplicate, issues, match?.Id, reason));
        }

        return new ImportPreview<CustomerForm>(ImportEntity.Customer, fileName, results, []);
    }

    public static ImportPreview<SupplierForm> ParseSuppliers(
        SheetData sheet, string fileName, IReadOnlyList<Supplier> existing)
    {
        if (sheet.HasError)
        {
            return new ImportPreview<SupplierForm>(ImportEntity.Supplier, fileName, [], [sheet.Error!]);
        }
        if (!sheet.Has("companyname") && !sheet.Has("company"))
        {
            return new ImportPreview<SupplierForm>(ImportEntity.Supplier, fileName, [],
                ["This sheet has no \"Company Name\" column. " +
                 "Download the template to see the columns QuavaRix expects."]);
        }

        // Suppliers are keyed on company name and phone, in the same way as customers.
        var (byNamePhone, byName) = Index(existing, s => s.CompanyName, s => s.Phone);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var results = new List<ParsedRow<SupplierForm>>();

        for (var index = 0; index < sheet.Rows.Count; index++)
        {
            var row = sheet.Rows[index];
            var at = sheet.RowNumbers[index];
            var issues = new List<ImportIssue>();

            var name = (Cell(row, "companyname") ?? Cell(row, "company"))?.AsText();
            // As with customers, only example rows are skipped.
            if (ImportEntities.IsExampleRow(name)) continue;
            if (name is null)
            {
                results.Add(new(at, null, RowStatus.Error,
                    [new ImportIssue("Company Name", "Company Name is empty", Fatal: true)]));
                continue;
            }

            // #46: phones are text — Excel turns a phone number into a number and broke the
            // udhaar ledger. Only the money is numeric.
            var phone = Cell(row, "phone")?.AsText();
            var opening = Money(Number(Cell(row, "openingbalance"), "Opening Balance", issues) ?? 0);

            var candidate = new SupplierForm(
                CompanyName: name,
                ContactPerson: Cell(row, "contactperson")?.AsText(),
                Phone: phone,
                Phone2: Cell(row, "phone2")?.AsText(),
                Email: Cell(row, "email")?.AsText(),
                Address: Cell(row, "address")?.AsText(),
                City: Cell(row, "city")?.AsText(),
                BankName: Cell(row, "bankname")?.AsText(),
                BankAccount: Cell(row, "bankaccount")?.AsText(),
                Ntn: Cell(row, "ntn")?.AsText(),
                OpeningBalance: opening,
                Notes: Cell(row, "notes")?.AsText(),
                Balance: opening);

            var nameKey = name.ToLowerInvariant();
            var phoneKey = Digits(phone);
            // A repeated company name and phone-digit key within the file is fatal for the later
            // row and cites the first one.
            if (seen.TryGetValue(nameKey + "|" + phoneKey, out var first))
            {
                results.Add(new(at, candidate, RowStatus.Error, [
                    .. issues,
                    new ImportIssue("Company Name", $"The same supplier appears on row {first} of this file", Fatal: true),
                ]));
                continue;
            }
            seen[nameKey + "|" + phoneKey] = at;

            Supplier? match = null;
            string? reason = null;
            // With no exact company and phone match, the first supplier of the same name is taken.
            // The reason here does not compare phones.
            if (phoneKey.Length > 0 && byNamePhone.TryGetValue(nameKey + "|" + phoneKey, out var exact))
            {
                match = exact;
                reason = "Same company and phone already on file";
            }
            else if (byName.TryGetValue(nameKey, out var sameName) && sameName.Count > 0)
            {
                match = sameName[0];
                reason = $"\"{name}\" already exists";
            }

            // The same rule as for customers: warn, but keep the value on the candidate.
            if (match is not null && opening != 0m)
            {
                issues.Add(new ImportIssue("Opening Balance",
                    "Opening balance is ignored when updating — it would change the live payable",
                    Fatal: false));
            }

            results.Add(new ParsedRow<SupplierForm>(at, candidate,
                match is null ? RowStatus.NewRecord : RowStatus.Duplicate, issues, match?.Id, reason));
        }

        return new ImportPreview<SupplierForm>(ImportEntity.Supplier, fileName, results, []);
    }

    // ---- helpers ----------------------------------------------------------

    private static ExcelValue? Cell(IReadOnlyDictionary<string, ExcelValue> row, string key)
        => row.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// A missing company and an empty one give the same key. For example, " Urea " with a null
    /// company becomes "urea|".
    /// </summary>
    private static string NameCompanyKey(string name, string? company)
        => DartText.Trim(name).ToLowerInvariant() + "|" + DartText.Trim(company ?? string.Empty).ToLowerInvariant();

    /// <summary>
    /// Matches any character that is not an ASCII digit 0–9, so Digits("+92 300-1234567") returns
    /// "923001234567".
    /// </summary>
    [GeneratedRegex("[^0-9]", RegexOptions.CultureInvariant)]
    private static partial Regex NonDigit();

    private static string Digits(string? s) => NonDigit().Replace(s ?? string.Empty, string.Empty);

    /// <summary>
    /// Only entries whose phone has digits go into ByNamePhone, and a later entry with the same key
    /// overwrites an earlier one. ByName keeps every entry in list order, which is why callers take
    /// the first.
    /// </summary>
    private static (Dictionary<string, T> ByNamePhone, Dictionary<string, List<T>> ByName) Index<T>(
        IReadOnlyList<T> existing, Func<T, string> name, Func<T, string?> phone)
    {
        var byNamePhone = new Dictionary<string, T>(StringComparer.Ordinal);
        var byName = new Dictionary<string, List<T>>(StringComparer.Ordinal);
        foreach (var e in existing)
        {
            var n = DartText.Trim(name(e)).ToLowerInvariant();
            var p = Digits(phone(e));
            if (p.Length > 0) byNamePhone[n + "|" + p] = e;
            if (!byName.TryGetValue(n, out var list)) byName[n] = list = [];
            list.Add(e);
        }
        return (byNamePhone, byName);
    }

    /// <summary>A number cell that is not a number is reported and the field falls back to <paramref name="fallback"/>.</summary>
    private static double? Number(ExcelValue? cell, string field, List<ImportIssue> issues, double fallback = 0)
    {
        // A missing cell adds no issue; the caller supplies the default through `??`.
        if (cell is null) return null;
        var n = cell.AsNumber();
        // A non-number, NaN or infinity is reported only when the cell has text. A null is
        // returned so the caller's default applies; the fallback argument only shapes the message.
        if (n is null || !double.IsFinite(n.Value))
        {
            if (cell.AsText() is { } text)
            {
                issues.Add(new ImportIssue(field,
                    $"{field} \"{text}\" is not a number — using {fallback.ToString(CultureInfo.InvariantCulture)}"));
            }
            return null;
        }
        // A negative value comes back as 0, not as the fallback.
        if (n < 0)
        {
            issues.Add(new ImportIssue(field, $"{field} is negative — using 0"));
            return 0;
        }
        return n;
    }

    /// <summary>A honest number can still be too large to hold as money; it becomes 0 rather than throwing.</summary>
    private static decimal Money(double value)
        => double.IsFinite(value) && double.Abs(value) < 7.9e+27 ? Dec.FromReal(value) : 0m;
}
