using QuavaRix.Domain.Banking;
using QuavaRix.Printing.Render;

namespace QuavaRix.Printing.Files;

/// <summary>
/// The PDFs the system builds (<c>savedBillsProvider</c>,
/// <c>bankStatementProvider</c> in <c>screen_saved_bills.dart</c>;
/// BR-34, BR-38, BR-51).
/// <para>
/// Two steps, never one: the PDF is saved to its own folder first, and only then
/// handed to the system share sheet, so the PDF is in the folder whatever the
/// share sheet does.
/// </para>
/// </summary>
public sealed class SavedDocuments
{
    private IShareService _share;

    /// <summary>The PDF's content type, for the share sheet.</summary>
    public const string PdfContentType = "application/pdf";

    public SavedDocuments(DocumentFolders folders, IShareService share)
    {
        // The share service is not null-checked, unlike the folders.
        _share = share;
        Folders = folders ?? throw new ArgumentNullException(nameof(folders));
    }

    public DocumentFolders Folders { get; }

    /// <summary>The message when a PDF could not be built (<c>_pdfFailed</c>).</summary>
    public static string PdfFailed(Exception e) => "The PDF could not be created: " + e?.Message;

    /// <summary>
    /// Saves an invoice's PDF into the invoices folder, named with the invoice
    /// number (BR-34).
    /// </summary>
    public string SaveInvoice(QuavaRix.Printing.Layout.PrintDocument invoice, string invoiceNumber)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        var path = Folders.InvoicePath(invoiceNumber);
        DocumentFolders.Save(path, PdfRenderer.Render(invoice));
        return path;
    }

    /// <summary>
    /// Saves an invoice's PDF and offers it to the share sheet (BR-51).
    /// </summary>
    public string ShareInvoice(QuavaRix.Printing.Layout.PrintDocument invoice, string invoiceNumber, nint ownerWindow)
    {
        // The save comes first; if the share sheet throws, the PDF is already in the folder and
        // the exception still reaches the caller.
        var path = SaveInvoice(invoice, invoiceNumber);
        _share.Share(new ShareRequest(path, PdfContentType, "Invoice " + invoiceNumber), ownerWindow);
        return path;
    }

    /// <summary>
    /// Saves a bank account's statement, one per account per day
    /// (BR-38, <c>_bankStatementPdf</c>).
    /// </summary>
    public string SaveBankStatement(QuavaRix.Printing.Layout.PrintDocument statement, BankAccount account, DateTime savedOn)
    {
        ArgumentNullException.ThrowIfNull(statement);
        var path = Folders.BankStatementPath(account, savedOn);
        DocumentFolders.Save(path, PdfRenderer.Render(statement));
        return path;
    }
}
