using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Interop.Xlsx;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Interop.Import;

/// <summary>
/// Excel import for products, customers and suppliers: templates out, a
/// reviewed workbook in, one
/// <see cref="ImportResult">confirmation</see> at the end, and an
/// <c>import.completed</c> audit record of what happened.
/// </summary>
public sealed class ImportService(AgroDatabase database)
{
    /// <summary>
    /// The blank template for one entity: the workbook and the name it is
    /// saved under.
    /// </summary>
    public (XlsxWorkbook Workbook, string FileName) Template(ImportEntity entity) =>
        (ImportTemplates.Build(entity), ImportTemplates.FileName(entity));

    /// <summary>
    /// Everything <paramref name="bytes"/> would do if confirmed: nothing is
    /// written until <see cref="CommitProducts"/> runs.
    /// </summary>
    public ImportPreview<ProductImport> PreviewProducts(string fileName, byte[] bytes) =>
        ImportParser.ParseProducts(
            ExcelSheet.Read(bytes),
            fileName,
            new ProductRepository(database).GetAll(),
            new CategoryRepository(database).GetAll());

    /// <summary>
    /// Everything <paramref name="bytes"/> would do if confirmed: nothing is
    /// written until <see cref="CommitCustomers"/> runs.
    /// </summary>
    public ImportPreview<CustomerForm> PreviewCustomers(string fileName, byte[] bytes) =>
        ImportParser.ParseCustomers(
            ExcelSheet.Read(bytes), fileName, new CustomerRepository(database).GetAll(false));

    /// <summary>
    /// Everything <paramref name="bytes"/> would do if confirmed: nothing is
    /// written until <see cref="CommitSuppliers"/> runs.
    /// </summary>
    public ImportPreview<SupplierForm> PreviewSuppliers(string fileName, byte[] bytes) =>
        ImportParser.ParseSuppliers(
            ExcelSheet.Read(bytes), fileName, new SupplierRepository(database).GetAll());

    /// <summary>
    /// Imports products: a positive quantity becomes one opening-stock batch
    /// per row, and a failure takes out only its own row.
    /// </summary>
    public ImportResult CommitProducts(
        UserAccount actor, Permissions permissions, ImportPreview<ProductImport> preview)
    {
        // Stock adjustment is the permission checked here, because an inserted product row can
        // also write an opening-stock batch.
        Require(actor, permissions, AppAction.StockAdjust);
        // Permission is checked before the preview's state, so a user without the right is told
        // that first, whatever the file holds.
        RequireReady(preview);

        // The log collects one entry per preview row, whether inserted, updated, skipped or
        // failed, and is handed to the audit record after the writes.
        var log = new List<ImportedRow>();
        var result = ImportWriter.WriteProducts(database, preview, log, actor.Id);
        // The audit record is written in its own transaction after every row has been written, so
        // a failure here throws even though the rows are already in.
        Complete(preview.Entity, preview.FileName, result, log);
        return result;
    }

    /// <summary>
    /// Imports customers: every row goes through
    /// <see cref="CustomerRepository.Insert"/> or its imported-fields update.
    /// </summary>
    public ImportResult CommitCustomers(
        UserAccount actor, Permissions permissions, ImportPreview<CustomerForm> preview)
    {
        // Customer edit is the only permission checked; the same actor and permissions are also
        // passed on to the repository through the PartyActor.
        Require(actor, permissions, AppAction.CustomerEdit);
        RequireReady(preview);

        var log = new List<ImportedRow>();
        var result = ImportWriter.WriteCustomers(database, new PartyActor(actor, permissions), preview, log);
        Complete(preview.Entity, preview.FileName, result, log);
        return result;
    }

    /// <summary>
    /// Imports suppliers: every row goes through
    /// <see cref="SupplierRepository.Insert"/> or its imported-fields update.
    /// </summary>
    public ImportResult CommitSuppliers(
        UserAccount actor, Permissions permissions, ImportPreview<SupplierForm> preview)
    {
        // Supplier edit is the only permission checked; the repository also receives the actor and
        // permissions through the PartyActor.
        Require(actor, permissions, AppAction.SupplierEdit);
        RequireReady(preview);

        var log = new List<ImportedRow>();
        var result = ImportWriter.WriteSuppliers(database, new PartyActor(actor, permissions), preview, log);
        Complete(preview.Entity, preview.FileName, result, log);
        return result;
    }

    /// <summary>
    /// The <c>import.completed</c> record for every import. A failure here is
    /// the commit's own failure.
    /// </summary>
    private void Complete(
        ImportEntity entity, string fileName, ImportResult result,
        IReadOnlyList<ImportedRow> log) =>
        database.Write(s => ImportEvents.Completed(s, entity, fileName, result, log));

    /// <summary>
    /// This throws a DomainException with the code "permission_denied", so nothing has been read or
    /// written when the check fails.
    /// </summary>
    private static void Require(UserAccount actor, Permissions permissions, AppAction action)
    {
        if (!permissions.Can(actor, action))
            throw new DomainException("permission_denied", Permissions.DenialReason(action));
    }

    private static void RequireReady<T>(ImportPreview<T> preview) where T : class
    {
        // A problem with the file as a whole stops the import: importing the
        // rest anyway would leave the file half done and unexplained.
        if (preview.FileErrors.Count > 0)
            throw new DomainException("import_file_errors", preview.FileErrors[0]);

        // Every duplicate row needs a decision before anything is written; one undecided row
        // blocks the whole file.
        if (preview.UndecidedCount > 0)
            throw new DomainException("import_undecided", preview.UndecidedBanner);

        // A file with no writable rows is refused instead of producing an empty result and an
        // audit record with nothing in it.
        if (preview.WritableCount == 0)
            throw new DomainException("import_nothing", preview.CommitLabel);
    }
}

/// <summary>
/// The blank spreadsheet for each entity: one header row, one prose hint per
/// column, and example rows marked as examples.
/// </summary>
public static class ImportTemplates
{
    public const string SavedToast = "Template saved";

    public static string FileName(ImportEntity entity) =>
        $"QuavaRix_{ImportEntities.Label(entity)}_Template.xlsx";

    public static XlsxWorkbook Build(ImportEntity entity)
    {
        var workbook = new XlsxWorkbook();
        var sheet = workbook.AddSheet(ImportEntities.SheetName(entity));
        var headers = ImportEntities.TemplateHeaders(entity);

        // Row 0 is the header; the hints go in row 1 and the examples start at row 2, and the
        // style calls below rely on these fixed indexes.
        sheet.AppendRow(headers.ToArray<object>());
        for (var c = 0; c < headers.Count; c++)
        {
            var style = ExcelStyles.Header;
            // Each header cell gets a copy of the shared style with centred alignment; the shared
            // Header instance is left unchanged.
            sheet.Style(0, c, style with { Align = XlsxAlign.Center });
        }

        var hints = ImportEntities.TemplateHints(entity);
        sheet.AppendRow(hints.ToArray<object>());
        for (var c = 0; c < hints.Count; c++)
            sheet.Style(1, c, new XlsxStyle
            {
                Italic = true,
                FontSize = 9,
                FontColor = "6B7A70",
                Fill = "EEF3EE",
                Wrap = true,
            });

        var examples = ImportEntities.TemplateExamples(entity);
        for (var r = 0; r < examples.Count; r++)
        {
            sheet.AppendRow(examples[r].ToArray<object>());
            for (var c = 0; c < examples[r].Count; c++)
                sheet.Style(2 + r, c, new XlsxStyle { FontColor = "9AA5A0", Italic = true });
        }

        // The width is set per header column only, so hint or example cells past the last header
        // keep the default width.
        for (var c = 0; c < headers.Count; c++)
            sheet.ColumnWidths[c] = 22;

        return workbook;
    }
}

/// <summary>
/// The shared cell styles.
/// </summary>
public static class ExcelStyles
{
    /// <summary>
    /// The green header band.
    /// </summary>
    public static readonly XlsxStyle Header =
        new() { Bold = true, FontColor = "FFFFFF", Fill = "15532A" };
}
