using System.Diagnostics.CodeAnalysis;
using System.Printing;
using System.Windows.Controls;
using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Render;
using PrintQueue = System.Printing.PrintQueue;

namespace QuavaRix.Printing.Printers;

/// <summary>
/// The "Normal Printer Settings" dialog (BR-36, BR-75), pre-sized to the
/// document.
/// </summary>
public sealed class WpfPrintDialog : IPrintDialog
{
    public bool ShowAndPrint(PrintDocument document, string jobName)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Page ranges are offered only when there is more than one page to choose from.
        var dialog = new PrintDialog { UserPageRangeEnabled = document.Pages.Count > 1 };
        try { XpsQueuePrinter.TicketFor(document, dialog.PrintTicket); }
        catch (PrintQueueException) { /* the dialog picks its own default paper size */ }

        // A closed or cancelled dialog reports "not printed" and sends nothing to the printer.
        if (dialog.ShowDialog() != true) return false;   // cancelled → as announced

        dialog.PrintDocument(WpfRenderer.Paginator(document), jobName);
        return true;
    }
}
