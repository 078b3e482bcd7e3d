using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Printers;

/// <summary>
/// Where this machine reads the list of installed printers from.
/// </summary>
public interface IPrinterCatalog
{
    /// <summary>Every printer at this machine - its own first, then the connected ones.</summary>
    IReadOnlyList<PrinterInfo> List();
}

/// <summary>Sends a laid-out document to a printer's queue, through its driver.</summary>
public interface IQueuePrinter
{
    void Print(PrintDocument document, string printerName, string jobName);
}

/// <summary>Writes raw bytes (ESC/POS) straight to a printer's port.</summary>
public interface IRawPrinterPort
{
    void Send(string printerName, string jobName, byte[] data);
}

/// <summary>The operating system's print dialog; answers whether the document was printed.</summary>
public interface IPrintDialog
{
    bool ShowAndPrint(PrintDocument document, string jobName);
}

/// <summary>Which of the two routes a document left by (BR-36).</summary>
public enum PrintRoute
{
    /// <summary>Straight to the named printer, no dialog.</summary>
    Direct,

    /// <summary>Through the operating system's print dialog.</summary>
    Dialog,
}

/// <summary>What to do with a just-saved bill (<see cref="AutoPrint.Decide"/>).</summary>
public enum AutoPrintDecision
{
    /// <summary>Do not print it quietly.</summary>
    Skip,

    /// <summary>Print it now.</summary>
    Print,

    /// <summary>Decide again once the balances the slip needs have loaded.</summary>
    Wait,
}
