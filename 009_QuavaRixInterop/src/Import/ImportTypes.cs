/*
 * Describes the import template for each entity: sheet label, column headers, one-line hints and
 * example rows, all in the same column order. It also tells template example rows apart from real
 * data. The records hold the result of parsing an import file: each row keeps its Excel row
 * number, status, issues and any duplicate decision. The preview derives its counts, banner text
 * and commit readiness from those rows. Decisions are applied by building a new preview with
 * `with` rather than by changing rows in place.
 */
using QuavaRix.Core;

namespace QuavaRix.Interop.Import;

/// <summary>
/// Extension methods keyed by ImportEntity; headers, hints and examples are parallel lists, so a
/// column added to one must be added at the same position in the others.
/// </summary>
public static class ImportEntities
{
    /// <summary>
    /// The default arm maps every value other than Product and Customer to "Suppliers", including
    /// enum values with no arm of their own; SheetName reuses this result.
    /// </summary>
    public static string Label(this ImportEntity entity) => entity switch
    {
        ImportEntity.Product => "Products",
        ImportEntity.Customer => "Customers",
        _ => "Suppliers",
    };

    /// <summary>Excel caps sheet names at 31 characters; ours are all short.</summary>
    public static string SheetName(this ImportEntity entity) => entity.Label();

    /// <summary>Column headers for the downloadable template, in import order.</summary>
    public static IReadOnlyList<string> TemplateHeaders(this ImportEntity entity) => entity switch
    {
        ImportEntity.Product => ["Product Name", "Company", "Category", "Product Type", "Technical Name", "Formulation", "Registration No", "Barcode",
            "Unit", "Bag Weight (Kg)", "Opening Quantity", "Min Qty", "Purchase Price", "Sale Price", "Credit Price", "Batch Number", "Expiry Date", "Description"],

        ImportEntity.Customer => ["Name", "Father Name", "Phone", "Phone 2", "CNIC", "Address", "Village", "City", "Opening Balance", "Credit Limit", "Notes"],

        _ => ["Company Name", "Contact Person", "Phone", "Phone 2", "Email", "Address", "City", "Bank Name", "Bank Account", "NTN", "Opening Balance", "Notes"],
    };

    /// <summary>One plain-language line under each column heading.</summary>
    public static IReadOnlyList<string> TemplateHints(this ImportEntity entity) => entity switch
    {
        ImportEntity.Product => ["Required. Brand name as written on the pack", "Which company makes it (Bayer, FFC, Engro…)", "Pesticide / Fertilizer / Seed — must already exist in QuavaRix",
            "Insecticide, Herbicide, Urea, Hybrid…", "Active ingredient, e.g. Imidacloprid", "SL, EC, WP, SC…", "Registration number from the label",
            "Barcode if the pack has one. Must not repeat", "Bottle, Bag, Liter, Kg, Nos…", "For khaad sold loose: kilos in one sealed bag, e.g. 50",
            "Stock you have right now. 0 if none", "Warn me when stock falls below this", "What you paid per unit", "Required. What the farmer pays, cash",
            "What the farmer pays on udhaar. 0 = same as cash", "Batch number printed on the pack", "Format 2027-06-30 or 30/06/2027", "Anything you want to remember"],

        ImportEntity.Customer => ["Required. Full name", "Father's name", "03xx-xxxxxxx", "Second number, if any", "CNIC with or without dashes", "Full address", "Village or chak number",
            "City / tehsil", "Old udhaar he already owes you. 0 if clear", "Maximum udhaar allowed. 0 = no limit", "Anything you want to remember"],

        _ => ["Required. Company name", "Who you deal with there", "03xx-xxxxxxx", "Second number, if any", "Email, if any", "Their address", "City",
            "Bank name, if you pay by transfer", "Account or IBAN", "NTN number", "What you already owe them. 0 if clear", "Anything you want to remember"],
    };

    /// <summary>Example rows shown on the template, clearly marked EXAMPLE so nobody imports them by mistake.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> TemplateExamples(this ImportEntity entity) => entity switch
    {
        ImportEntity.Product =>
        [
            ["EXAMPLE — delete these rows", "Bayer", "Pesticide", "Insecticide", "Imidacloprid", "SL", "RN-12345", "8901234567890", "Bottle", "", "24", "5", "850", "1100", "1150", "B-2026-04", "2027-06-30", "Sucking pest control"],
            ["EXAMPLE — Urea 50kg", "FFC", "Fertilizer", "Urea", "", "", "", "", "Bag", "50", "120", "20", "4200", "4500", "4600", "", "", "No expiry on fertiliser — leave blank"],
            ["EXAMPLE — Round Up 1L", "Syngenta", "Pesticide", "Herbicide", "Glyphosate", "SL", "RN-88120", "", "Bottle", "", "18", "4", "1450", "1800", "1850", "RU-771", "31/12/2027", "Date can be written this way too"],
            ["EXAMPLE — Hybrid Maize Seed 5kg", "Pioneer", "Seed", "Hybrid", "", "", "", "", "Bag", "", "0", "5", "3200", "3800", "3900", "", "2027-03-15", "Opening quantity 0 = not in stock yet"],
        ],

        ImportEntity.Customer =>
        [
            ["EXAMPLE — delete these rows", "Ghulam Rasool", "03001234567", "", "33100-1234567-1", "Near the mosque", "Chak 42 JB", "Jhang", "15000", "50000", "Cotton grower"],
            ["EXAMPLE — Muhammad Akram", "Allah Ditta", "03217654321", "", "", "", "Chak 60 JB", "Jhang", "0", "0", "Pays cash — no old udhaar, no limit"],
            ["EXAMPLE — Haji Nazir Ahmad", "", "03339876543", "03451112222", "", "Main bazaar", "Shorkot", "Jhang", "48000", "100000", "Old khata brought forward"],
        ],

        _ =>
        [
            ["EXAMPLE — delete these rows", "Sales Officer", "03007654321", "", "sales@engro.com", "Head Office", "Lahore", "HBL", "1234-5678-9012", "1234567-8", "0", "DAP and urea supplier"],
            ["EXAMPLE — Syngenta Pakistan", "Area Manager", "03018889999", "", "", "", "Faisalabad", "", "", "", "85000", "Amount still payable to them"],
        ],
    };

    /// <summary>True for a TOTAL line, so it is not treated as a record.</summary>
    public static bool IsTotalRow(string? name, string? firstCell) => name is null && firstCell is not null && DartText.Trim(firstCell).ToUpperInvariant() == "TOTAL";

    /// <summary>True for template rows — marked EXAMPLE, starting with DELETE THESE, or holding the first hint of a <see cref="TemplateHints"/> list.</summary>
    public static bool IsExampleRow(string? firstCell)
    {
        // A missing first cell is never treated as an example row.
        if (firstCell is null)
        {
            return false;
        }

        var v = DartText.Trim(firstCell);

        // The uppercased copy is used only for the two prefix checks, so "example — urea" is
        // caught as well as "EXAMPLE — Urea".
        var upper = v.ToUpperInvariant();

        // The hint comparison uses the trimmed text with its case unchanged, so "required. full
        // name" does not match the Customer hint "Required. Full name". The check looks at the
        // first hint of every entity, not just the one being imported.
        return upper.StartsWith("EXAMPLE", StringComparison.Ordinal) || upper.StartsWith("DELETE THESE", StringComparison.Ordinal)
            || Enum.GetValues<ImportEntity>().Any(e => e.TemplateHints()[0] == v);
    }
}

/// <summary>
/// Fatal defaults to false, so an issue is a warning unless it is marked otherwise. ToString
/// returns only Message and leaves Field out.
/// </summary>
public sealed record ImportIssue(string Field, string Message, bool Fatal = false)
{
    public override string ToString() => Message;
}

/// <typeparam name="T">The row's import model.</typeparam>
public sealed record ParsedRow<T>(
    int ExcelRow,
    T Model,
    RowStatus Status,
    IReadOnlyList<ImportIssue> Issues,
    long? ExistingId = null,
    string? DuplicateReason = null,
    DuplicateAction? Action = null) where T : class
{
    /// <summary>
    /// One fatal issue is enough for this to be true.
    /// </summary>
    public bool HasFatalIssue => Issues.Any(i => i.Fatal);

    /// <summary>
    /// Builds a new list on each read, holding only the non-fatal issues.
    /// </summary>
    public IReadOnlyList<ImportIssue> Warnings => [.. Issues.Where(i => !i.Fatal)];
}

/// <summary>
/// Rows are found by ExcelRow, so each row number is expected to appear once in Rows.
/// </summary>
public sealed record ImportPreview<T>(
    ImportEntity Entity,
    string? FileName,
    IReadOnlyList<ParsedRow<T>> Rows,
    IReadOnlyList<string> FileErrors) where T : class
{
    public int NewCount => Rows.Count(r => r.Status == RowStatus.NewRecord);
    public int DuplicateCount => Rows.Count(r => r.Status == RowStatus.Duplicate);
    public int ErrorCount => Rows.Count(r => r.Status == RowStatus.Error);
    /// <summary>
    /// Counts duplicates whose Action is still null; rows with any other status never count as
    /// undecided.
    /// </summary>
    public int UndecidedCount => Rows.Count(r => r.Status == RowStatus.Duplicate && r.Action is null);

    /// <summary>
    /// Error rows and duplicates with a non-Update action are not written. With 3 new rows and 2
    /// duplicates, one set to Update and one to another action, this gives 3 + 1 = 4.
    /// </summary>
    public int WritableCount => NewCount + Rows.Count(r => r.Status == RowStatus.Duplicate && r.Action == DuplicateAction.Update);

    /// <summary>
    /// All three conditions must hold. A clean file whose only rows are errors gives WritableCount
    /// 0, so it cannot be committed.
    /// </summary>
    public bool CanCommit => FileErrors.Count == 0 && UndecidedCount == 0 && WritableCount > 0;

    /// <summary>
    /// Returns a new preview and leaves this one unchanged. Every row with a matching ExcelRow gets
    /// the action, whatever its status; if nothing matches, the rows are copied as they are.
    /// </summary>
    public ImportPreview<T> WithAction(int excelRow, DuplicateAction action) =>
        this with { Rows = [.. Rows.Select(r => r.ExcelRow == excelRow ? r with { Action = action } : r)] };

    /// <summary>
    /// Replaces every duplicate's action, including decisions already made row by row.
    /// </summary>
    public ImportPreview<T> WithAllDuplicates(DuplicateAction action) =>
        this with { Rows = [.. Rows.Select(r => r.Status == RowStatus.Duplicate ? r with { Action = action } : r)] };

    /// <summary>
    /// Gives null once nothing is undecided. With 1 undecided row it reads "1 row needs a decision
    /// before importing"; with 3 it reads "3 rows need …".
    /// </summary>
    public string? UndecidedBanner => UndecidedCount == 0 ? null : $"{UndecidedCount} {(UndecidedCount == 1 ? "row needs" : "rows need")} a decision before importing";

    /// <summary>
    /// Uses the same singular/plural switch as the banner. With 4 writable rows it reads "Import 4
    /// records".
    /// </summary>
    public string CommitLabel => WritableCount == 0 ? "Nothing to import" : $"Import {WritableCount} {(WritableCount == 1 ? "record" : "records")}";
}
