using System.Printing;
using QuavaRix.Desktop.Startup;

namespace QuavaRix.Desktop.ViewModels.Admin;

/// <summary>One printer the spooler knows of.</summary>
/// <param name="Name">The printer's full print-queue name, and what a till names a printer by.</param>
/// <param name="IsDefault">Whether sending to <c>system default</c> lands on it.</param>
/// <param name="IsAvailable">False while the spooler says the printer is not - off the network, or paused.</param>
public sealed record PrinterInfo(string Name, bool IsDefault, bool IsAvailable);

/// <summary>
/// Where this machine reads the list of installed printers from.
/// </summary>
public interface IPrinterCatalog
{
    /// <summary>Every printer at this machine - its own first, then the connected ones.</summary>
    IReadOnlyList<PrinterInfo> List();
}

/// <summary>Reads the printer list straight from the local print spooler.</summary>
public sealed class WindowsPrinterCatalog : IPrinterCatalog
{
    /// <inheritdoc />
    public IReadOnlyList<PrinterInfo> List()
    {
        using var server = new LocalPrintServer();

        string? defaultName = null;
        try
        {
            // Read before listing the queues; the name stays null when there is none, and then no
            // printer is flagged default.
            defaultName = LocalPrintServer.GetDefaultPrintQueue()?.FullName;
        }
        catch (PrintQueueException ex)
        {
            // No default printer at all is a normal state.
            AppLog.Warn($"No default printer could be read ({ex.Message}).");
        }

        // Local and connected queues only, so printers the spooler knows of but that are not
        // installed here are left out.
        PrintQueueCollection queues = server.GetPrintQueues(
            new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });

        var result = new List<PrinterInfo>();
        foreach (PrintQueue queue in queues)
        {
            // Each queue is disposed as soon as it is read; the record keeps only plain values.
            using (queue)
            {
                bool available;
                try
                {
                    // A queue whose state cannot be read counts as unavailable rather than failing
                    // the whole list.
                    available = !queue.IsOffline && !queue.IsNotAvailable;
                }
                catch (PrintQueueException)
                {
                    available = false;
                }

                result.Add(new PrinterInfo(
                    queue.FullName,
                    string.Equals(queue.FullName, defaultName, StringComparison.OrdinalIgnoreCase),
                    available));
            }
        }

        return result;
    }
}

/// <summary>A printer list that gives the same answer on every machine.</summary>
/// <remarks>
/// Used in the sandbox, where the answer must not depend on which printers are installed and
/// switched on.
/// </remarks>
public sealed class FixedPrinterCatalog : IPrinterCatalog
{
    private readonly IReadOnlyList<PrinterInfo> _printers;
    private readonly string? _failure;

    public FixedPrinterCatalog(IReadOnlyList<PrinterInfo>? printers = null, string? failure = null)
    {
        // With no list given, the catalog returns an empty one.
        _printers = printers ?? Array.Empty<PrinterInfo>();
        _failure = failure;
    }

    /// <inheritdoc />
    public IReadOnlyList<PrinterInfo> List()
    {
        // A failure text makes every call throw, to reproduce a spooler that cannot be read.
        if (_failure is not null)
        {
            throw new InvalidOperationException(_failure);
        }

        return _printers;
    }
}
