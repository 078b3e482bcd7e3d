using System.Printing;
using QuavaRix.Core;
using QuavaRix.Printing.Layout;
using QuavaRix.Printing.Render;
using PrintQueue = System.Printing.PrintQueue;
using PrintServer = System.Printing.PrintServer;

namespace QuavaRix.Printing.Printers;

/// <summary>
/// A printer known to the system, as the settings screen lists it
/// (BR-75, <c>screen_printing_settings.dart</c>).
/// </summary>
public sealed record PrinterInfo(string Name, bool IsDefault, bool IsAvailable);

/// <summary>
/// Matching the printer a receipt was saved for against what Windows lists today
/// (BR-71). A saved printer may have been renamed or given a port path since.
/// </summary>
public static partial class PrinterMatcher
{
    /// <summary>
    /// The exact list entry for <paramref name="saved"/>, or null.
    /// <para>
    /// A bare name is matched on its tail too — <c>HP LaserJet</c> to
    /// <c>\\PC\HP LaserJet</c> — but only when exactly one printer ends in it.
    /// A generic tail like <c>Printer</c> names several printers, and printing to
    /// the first of them anyway would put a bill on the wrong till; null then,
    /// which makes <see cref="DocumentPrinter"/> open the ordinary dialog and
    /// leaves the choosing to the person.
    /// </para>
    /// </summary>
    public static string? Match(IReadOnlyList<string> printers, string saved)
    {
        ArgumentNullException.ThrowIfNull(printers);
        // A null saved name is treated as empty, so no exception is thrown; an empty name reaches
        // the tail step as an empty tail.
        saved ??= string.Empty;

        // Step 1: an exact, case-sensitive match wins outright, even if looser matches also exist.
        foreach (var p in printers)
            if (p == saved) return p;

        var want = Normalise(saved);
        var trimmed = printers.Where(p => Normalise(p) == want).ToList();
        // Step 2: ignoring case, outer spaces and runs of whitespace. It only counts when unique,
        // e.g. "hp  laserjet " matches "HP LaserJet" if nothing else normalises to the same text.
        if (trimmed.Count == 1) return trimmed[0];

        // Step 3: compare only what follows the last slash or backslash on both sides. Two or more
        // hits return null rather than a guess.
        var byTail = printers.Where(p => Tail(Normalise(p)) == Tail(want)).ToList();
        return byTail.Count == 1 ? byTail[0] : null;
    }

    internal static string Normalise(string value) =>
        Whitespace().Replace(DartText.Trim(value).ToLowerInvariant(), " ");

    internal static string Tail(string value)
    {
        // Both separators count, so "\\PC\HP LaserJet" and "PC/HP LaserJet" both have the tail "HP
        // LaserJet".
        var at = value.LastIndexOfAny(['\\', '/']);
        return at < 0 ? value : value[(at + 1)..];
    }

    /// <summary>One or more whitespace characters.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial System.Text.RegularExpressions.Regex Whitespace();
}

/// <summary>
/// The printers Windows knows about, the default one among them (BR-75, BR-71).
/// </summary>
public sealed class WindowsPrinterCatalog : IPrinterCatalog
{
    /// <summary>
    /// Printer names, availability and the default. <see cref="PrintQueue"/> is a
    /// COM component, so it runs on an STA thread (BR-10).
    /// </summary>
    public IReadOnlyList<PrinterInfo> List() => Sta.Run(() =>
    {
        using var server = new LocalPrintServer();
        string? defaultName = null;
        // With no default printer configured, no entry is marked default; the listing still goes
        // ahead.
        try { defaultName = LocalPrintServer.GetDefaultPrintQueue().FullName; }
        catch (PrintQueueException) { /* no default printer configured */ }

        var printers = new List<PrinterInfo>();
        foreach (var queue in server.GetPrintQueues(new[]
        {
            EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections,
        }))
        {
            using (queue)
            {
                // A printer is listed even when it is offline, unavailable or in error; only its
                // IsAvailable flag says so. The matcher looks at names alone.
                var available = !queue.IsOffline && !queue.IsNotAvailable && !queue.IsInError;
                // The default flag compares full names exactly, so it is set only when the
                // enumerated name equals the default queue's full name.
                printers.Add(new PrinterInfo(queue.FullName, queue.FullName == defaultName, available));
            }
        }
        return printers;
    });

    /// <summary>
    /// Opening by exact path, so printing reaches the very printer the user
    /// confirmed — not the first match on a loose enumeration.
    /// </summary>
    internal static PrintQueue Open(string name)
    {
        // "\\server\printer" is a connection; anything else is local.
        if (name.StartsWith("\\\\", StringComparison.Ordinal))
        {
            // Searching from index 2 skips the leading "\\"; for "\\SRV\Till" this gives 5, so the
            // server is "\\SRV" and the queue is "Till".
            var backslash = name.IndexOf('\\', 2);
            // A name like "\\\x" puts the next backslash at index 2, leaving no server part; it
            // falls through and is opened as a local queue.
            if (backslash > 2)
                return new PrintServer(name[..backslash]).GetPrintQueue(name[(backslash + 1)..]);
        }
        return new LocalPrintServer().GetPrintQueue(name);
    }
}
