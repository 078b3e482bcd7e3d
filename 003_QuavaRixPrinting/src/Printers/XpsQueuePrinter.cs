using System.Diagnostics.CodeAnalysis;
using System.Printing;
using System.Windows.Controls;
using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Render;
using PrintQueue = System.Printing.PrintQueue;
using PrintServer = System.Printing.PrintServer;

namespace QuavaRix.Printing.Printers;

/// <summary>
/// Printing to the queue Windows holds for a printer — the normal settings
/// (paper tray, forms) apply, and an offline printer simply holds the job
/// (BR-75). System.Printing is a COM component: the handshake runs on an STA
/// thread (BR-10).
/// </summary>
public sealed class XpsQueuePrinter : IQueuePrinter
{
    /// <param name="document">The document to print.</param>
    /// <param name="printerName">The exact queue name.</param>
    /// <param name="jobName">The job description shown in Windows's queue.</param>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is null.</exception>
    [SuppressMessage("Reliability", "CA2000",
        Justification = "The queue is disposed by `using` inside the STA work item; nothing escapes it.")]
    public void Print(PrintDocument document, string printerName, string jobName)
    {
        ArgumentNullException.ThrowIfNull(document);
        Sta.Run(() =>
        {
            using var queue = WindowsPrinterCatalog.Open(printerName);
            // This sets the job description Windows shows in its queue for this job.
            queue.CurrentJobSettings.Description = jobName;

            // Page size comes from the document; per-job option changes still
            // use the normal WPF print dialog experience.
            var ticket = TicketFor(document, queue.DefaultPrintTicket?.Clone() ?? new PrintTicket());

            // The writer runs inside the STA work item while the queue is still open; the queue is
            // disposed when the lambda ends.
            PrintQueue.CreateXpsDocumentWriter(queue).Write(WpfRenderer.Paginator(document), ticket);
        });
    }

    /// <summary>
    /// The queue ticket for a document — page size mapped onto the ticket using
    /// device-independent units (1 inch = 96 units; the document is in points, a
    /// point being 1/72 inch). Exposed for the test suite.
    /// </summary>
    internal static PrintTicket TicketFor(PrintDocument document, PrintTicket ticket)
    {
        if (document.Pages.Count > 0)
        {
            var page = document.Pages[0];
            // For 80 mm thermal paper the media keeps the ISO A4 name but carries the page's real
            // size in 1/96-inch units. For example, 226.77 pt × 96 / 72 = 302.36 units, which is
            // 80 mm.
            ticket.PageMediaSize = document.Paper == PaperKind.Roll80
                ? new PageMediaSize(PageMediaSizeName.ISOA4, page.Width * 96 / 72, page.Height * 96 / 72)
                : new PageMediaSize(page.Width * 96 / 72, page.Height * 96 / 72);
        }
        // Orientation and copy count are always reset, whatever the queue's default ticket held.
        ticket.PageOrientation = PageOrientation.Portrait;
        ticket.CopyCount = 1;
        return ticket;
    }
}
