using QuavaRix.Data;
using QuavaRix.Domain.Settings;
using QuavaRix.Interop.Export;
using QuavaRix.Printing.Data;
using QuavaRix.Printing.Files;
using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Printers;
using QuavaRix.Printing.Receipts;

namespace QuavaRix.Desktop.ViewModels.Printing;

/// <summary>What an Excel export reads and stamps from: the reader, what the shop chose to write, and "now".</summary>
public sealed record ExportSource(PrintDataReader Data, IReadOnlyDictionary<string, string> Settings, DateTime Now);

/// <summary>The printing services: open the database the document is read from, build the document off the UI
/// thread, and send it through the thing that takes it (the printer dialog, the save dialog's file, or the share
/// sheet).</summary>
/// <remarks>
/// The database is looked up lazily: it exists once someone is signed in and the shell is up, not before.
/// </remarks>
public sealed class PrintServices
{
    private readonly Func<AgroDatabase?> database;
    private readonly Func<IntPtr> ownerWindow;
    private readonly Func<string?>? devicePrinter;

    /// <param name="database">The live database, or null when none is open yet.</param>
    /// <param name="printer">The printer.</param>
    /// <param name="folders">Where documents are kept.</param>
    /// <param name="share">The sharing sheet.</param>
    /// <param name="excelDialog">Asks for the Excel file's name and place, or reports a cancel.</param>
    /// <param name="ownerWindow">For the printer's modal page setup and the share sheet.</param>
    /// <param name="devicePrinter">What receipt printer is loaded right now; may be null.</param>
    public PrintServices(Func<AgroDatabase?> database, DocumentPrinter printer, DocumentFolders folders,
                         IShareService share, IExcelSaveDialog excelDialog,
                         Func<IntPtr> ownerWindow, Func<string?>? devicePrinter = null)
    {
        this.database = database;
        this.ownerWindow = ownerWindow;
        this.devicePrinter = devicePrinter;
        Printer = printer ?? throw new ArgumentNullException(nameof(printer));
        // SavedDocuments is built before the null check on share, so a null share reaches it
        // before ArgumentNullException is thrown.
        Saved = new SavedDocuments(folders, share);
        ShareSheet = share ?? throw new ArgumentNullException(nameof(share));
        ExcelDialog = excelDialog ?? throw new ArgumentNullException(nameof(excelDialog));
    }

    /// <summary>The printer.</summary>
    public DocumentPrinter Printer { get; }

    /// <summary>Saving what is printed as a PDF. Also where the sharing sheet picks its copy up.</summary>
    public SavedDocuments Saved { get; }

    /// <summary>Sharing a saved document with the operating system's sheet.</summary>
    public IShareService ShareSheet { get; }

    /// <summary>Where an Excel report is written (file and folder, or a cancel).</summary>
    public IExcelSaveDialog ExcelDialog { get; }

    /// <summary>Is the shop's data actually open? (False until after sign-in.)</summary>
    public bool IsOpen => database() is not null;

    public const string NotOpenMessage =
        "The shop's data is not open yet, so nothing can be printed. Close QuavaRix and open it again.";

    public const string A4JobName = "Document";

    /// <summary>A reader over the open data. It runs its queries when something asks the question.</summary>
    public PrintDataReader Data() => new(database() ?? throw new InvalidOperationException(NotOpenMessage), devicePrinter);

    /// <summary>The main window, for the printer's modal page setup (see <see cref="DocumentPrinter.PrintWithDialog"/>).</summary>
    public IntPtr OwnerWindow() => ownerWindow();

    /// <summary>Sends an A4 document to the printer, behind the ordinary page setup. The reader is opened
    /// here, the document is laid out on a worker, and the dialog only ever sees finished pages. A <paramref
    /// name="build"/> that throws surfaces as the exception, and a cancelled or refused sheet as the
    /// outcome.</summary>
    public async Task<PrintOutcome> PrintA4Async(Func<PrintDataReader, PrintDocument> build)
    {
        ArgumentNullException.ThrowIfNull(build);

        // The reader is created on the UI thread so that a missing database throws before any
        // worker starts.
        var data = Data();
        // ConfigureAwait(true) brings the code back to the UI thread, because the print dialog is
        // modal and owned by the main window.
        var document = await Task.Run(() => build(data)).ConfigureAwait(true);
        return Printer.PrintWithDialog(document, A4JobName);
    }

    /// <summary>Builds the workbook off the UI thread, then asks where to save it. Returns null when the operator cancels.</summary>
    public async Task<string?> ExportExcelAsync(Func<ExportSource, ExcelExport> build)
    {
        ArgumentNullException.ThrowIfNull(build);

        // Unlike Data(), this reader is created without the device printer, because Excel figures
        // do not depend on the loaded receipt printer.
        var db = database() ?? throw new InvalidOperationException(NotOpenMessage);
        var export = await Task.Run(() => build(new ExportSource(
            new PrintDataReader(db),
            new SettingsRepository(db).GetAll(),
            db.Clock.LocalNow))).ConfigureAwait(true);

        var chosen = ExcelDialog.Ask("Save Excel Report", export.FileName);
        // A blank or whitespace-only path is treated the same as a cancel, so nothing is written.
        if (string.IsNullOrWhiteSpace(chosen)) return null;

        // The workbook is fully built before the dialog opens, so the operator waits only for the
        // file write after choosing a place.
        return await Task.Run(() => ExcelFiles.Save(export.Workbook, chosen!)).ConfigureAwait(true);
    }

    /// <summary>Saves the invoice as a PDF, then opens the sharing sheet with it. Returns path of the saved PDF.</summary>
    /// <remarks>The reader is opened here; the layout and the file write go to a worker.</remarks>
    public async Task<string> ShareInvoiceAsync(Func<PrintDataReader, PrintDocument> build, string invoiceNumber)
    {
        ArgumentNullException.ThrowIfNull(build);

        var data = Data();
        var path = await Task.Run(() => Saved.SaveInvoice(build(data), invoiceNumber)).ConfigureAwait(true);
        // The share sheet opens on the UI thread after the PDF is on disk, so the path it gets
        // always points to a finished file.
        ShareSheet.Share(new ShareRequest(path, "application/pdf", "Invoice " + invoiceNumber),
                         OwnerWindow());
        return path;
    }
}

/// <summary>How the print page talks about what happened.</summary>
public static class PrintMessages
{
    public const string Printing = "Printing…";

    public const string Sent = "Sent to the printer";

    /// <summary>
    /// The null-conditional operator means a null exception gives "Print failed: " with nothing
    /// after it, rather than throwing.
    /// </summary>
    public static string PrintFailed(Exception e) => "Print failed: " + e?.Message;

    public static string PdfExportFailed(Exception e) => "PDF export failed: " + e?.Message;

    public static string ExcelFailed(Exception e) => "The file could not be saved: " + e?.Message;
}
