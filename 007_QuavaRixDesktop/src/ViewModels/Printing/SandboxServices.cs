using QuavaRix.Desktop.ViewModels.Reports;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Printing.EscPos;
using QuavaRix.Printing.Files;
using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Printers;

namespace QuavaRix.Desktop.ViewModels.Printing;

/// <summary>One sandbox: the doubles a <see cref="PrintServices"/> is built from,
/// kept as fields so a test can fail them, retarget them or read back what they
/// captured - without a dialog, a cashier or a printer.</summary>
public sealed record SandboxKit(
    PrintServices Services,
    SandboxPrinterCatalog Catalog,
    SandboxQueuePrinter Queue,
    SandboxRawPort Raw,
    SandboxPrintDialog Dialog,
    SandboxShare Share,
    SandboxExcelDialog Excel);

/// <summary>A <see cref="IPrinterCatalog"/> answering with the names it was given -
/// the first among them is the default - or failing when handed an exception, as
/// when the print spooler service is stopped.</summary>
public sealed class SandboxPrinterCatalog(IReadOnlyList<string> names) : IPrinterCatalog
{
    /// <summary>Set this and <see cref="List"/> answers by throwing it instead.</summary>
    public Exception? Throw { get; set; }

    /// <inheritdoc/>
    public IReadOnlyList<PrinterInfo> List()
    {
        // The failure check comes before any listing, so a set exception wins over the names and
        // no printer is reported.
        if (Throw is not null) throw Throw;
        // Position alone decides the default: index 0 is the default printer and every printer
        // reports as online, so an empty list yields no default at all.
        return names.Select((name, index) => new PrinterInfo(name, index == 0, IsAvailable: true)).ToList();
    }
}

/// <summary>An <see cref="IQueuePrinter"/> that records each job instead of
/// sending it - the document that would have gone to paper, with where it would
/// have gone and what it was called.</summary>
public sealed class SandboxQueuePrinter : IQueuePrinter
{
    private readonly List<(PrintDocument Document, string PrinterName, string JobName)> _jobs = [];

    /// <summary>Set this and <see cref="Print"/> throws it - the printer went away
    /// between the dialog and the job.</summary>
    public Exception? Throw { get; set; }

    /// <summary>What was printed, in order, with where and as what.</summary>
    public IReadOnlyList<(PrintDocument Document, string PrinterName, string JobName)> Jobs
    {
        // Readers get a copy taken under the lock, so a job recorded later never changes a list a
        // test already holds.
        get { lock (_jobs) return [.. _jobs]; }
    }

    /// <inheritdoc/>
    public void Print(PrintDocument document, string printerName, string jobName)
    {
        // Checked before recording, so a failed job never appears in Jobs.
        if (Throw is not null) throw Throw;
        lock (_jobs) _jobs.Add((document, printerName, jobName));
        // Goes to the test output so a run shows each job that would have printed.
        Console.WriteLine($"sandbox printer: '{jobName}' to {printerName} (nothing printed)");
    }
}

/// <summary>An <see cref="IRawPrinterPort"/> that records the raw bytes instead of
/// writing them to the port.</summary>
public sealed class SandboxRawPort : IRawPrinterPort
{
    /// <summary>
    /// The byte array is kept by reference, so changes the caller makes after Send show up here.
    /// </summary>
    private readonly List<(string PrinterName, string JobName, byte[] Data)> _sent = [];

    /// <summary>What went to printer ports, in order - printer, job, bytes.</summary>
    public IReadOnlyList<(string PrinterName, string JobName, byte[] Data)> Sent
    {
        // A snapshot taken under the lock, like the other doubles' logs.
        get { lock (_sent) return [.. _sent]; }
    }

    /// <inheritdoc/>
    public void Send(string printerName, string jobName, byte[] data)
    {
        // Nothing here ever throws, so every send is recorded.
        lock (_sent) _sent.Add((printerName, jobName, data));
    }
}

/// <summary>An <see cref="IPrintDialog"/> that records what was handed to it and
/// answers with a fixed value - the cashier stays safely in their chair.</summary>
public sealed class SandboxPrintDialog : IPrintDialog
{
    private readonly List<(PrintDocument Document, string JobName)> _shown = [];

    /// <summary>What a real dialog answers - whether the document was printed.</summary>
    public bool Answer { get; set; }

    /// <summary>Set this and <see cref="ShowAndPrint"/> throws it - the dialog could
    /// not be opened (no printers installed).</summary>
    public Exception? Throw { get; set; }

    /// <summary>What was handed to the dialog, in order, with the job's name.</summary>
    public IReadOnlyList<(PrintDocument Document, string JobName)> Shown
    {
        get { lock (_shown) return [.. _shown]; }
    }

    /// <inheritdoc/>
    public bool ShowAndPrint(PrintDocument document, string jobName)
    {
        // Checked before recording, so a dialog that could not open leaves Shown unchanged.
        if (Throw is not null) throw Throw;
        lock (_shown) _shown.Add((document, jobName));
        // Reads document.Pages, so a document without pages would fail here before Answer is
        // returned.
        Console.WriteLine($"sandbox print dialog: '{jobName}', {document.Pages.Count} page(s) (nothing printed)");
        // The same answer for every call until a test changes it; false by default.
        return Answer;
    }
}

/// <summary>An <see cref="IShareService"/> that records each request instead of
/// opening the operating system's share sheet (which would leave the sandbox).</summary>
public sealed class SandboxShare : IShareService
{
    private readonly List<ShareRequest> _requests = [];

    /// <summary>Set this and <see cref="Share"/> throws it - the OS share sheet could
    /// not be raised.</summary>
    public Exception? Throw { get; set; }

    /// <summary>What the operating system was asked to share, in order.</summary>
    public IReadOnlyList<ShareRequest> Requests
    {
        get { lock (_requests) return [.. _requests]; }
    }

    /// <inheritdoc/>
    public void Share(ShareRequest request, nint ownerWindow)
    {
        // A failed share records nothing, so Requests lists only the shares that went through.
        if (Throw is not null) throw Throw;
        lock (_requests) _requests.Add(request);
        Console.WriteLine($"sandbox share: {request.Subject} ({request.FilePath})");
    }
}

/// <summary>An <see cref="IExcelSaveDialog"/> that answers as a scripted cashier:
/// by default it accepts, "saving" under a suggested name in a sandbox folder it
/// creates itself (and that is the kit's to delete, along with its contents);
/// with <see cref="Cancel"/> set it answers <see langword="null"/> as the cashier
/// walking away.</summary>
public sealed class SandboxExcelDialog(string folder) : IExcelSaveDialog
{
    private readonly List<(string Title, string SuggestedFileName)> _asked = [];

    /// <summary>The scratch folder the save was "written" to - under the temp
    /// folder, reachable from the kit to clean up.</summary>
    public string Folder { get; } = folder;

    /// <summary>Set this and the next <see cref="Ask"/> answers <see langword="null"/>,
    /// as though the cashier had cancelled the dialog.</summary>
    public bool Cancel { get; set; }

    /// <summary>Set this and the next <see cref="Ask"/> writes under this name
    /// instead of the suggested one - the cashier retyping it in the dialog.</summary>
    public string? TypedName { get; set; }

    /// <summary>What the cashier was asked, in order - the dialog's title and the
    /// suggested file name.</summary>
    public IReadOnlyList<(string Title, string SuggestedFileName)> Asked
    {
        get { lock (_asked) return [.. _asked]; }
    }

    /// <inheritdoc/>
    public string? Ask(string title, string suggestedFileName)
    {
        // Every question is logged, cancelled or not, so a test can check the title and suggested
        // name even after a cancel.
        lock (_asked) _asked.Add((title, suggestedFileName));
        // Cancel is never cleared here, so it holds for every later call until reset, and on
        // cancel no folder is created.
        if (Cancel) return null;
        // Created only when a path is about to be returned, so a test writing there never meets a
        // missing directory; calling it again is harmless.
        Directory.CreateDirectory(Folder);
        // A typed name replaces the suggested one but is never cleared, so it applies to every
        // later save until reset.
        return Path.Combine(Folder, TypedName ?? suggestedFileName);
    }
}
