// Stand-in for the Windows print spooler (WindowsPrinters), used off Windows with "stand_ins": true.
using System.Globalization;
using QuavaRix.Update.PrintHelper;

namespace QuavaRix.Update.StandIns;

/// <summary>
/// Each folder under <c>printers</c> in the updates folder is a printer (the one holding a file named
/// <c>default</c> is the default); a job is written into its printer's folder as one .prn file of the raw bytes.
/// </summary>
public sealed class FolderPrinters(string root) : IHelperPrinters
{
    public IReadOnlyList<HelperPrinter> List() =>
        Directory.Exists(root)
            ? Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal)
                .Select(d => new HelperPrinter(Path.GetFileName(d), File.Exists(Path.Combine(d, "default"))))
                .ToList()
            : [];

    public void Send(string printer, string jobName, byte[] data)
    {
        var folder = Path.Combine(root, printer);
        if (!Directory.Exists(folder)) throw new IOException($"The printer \"{printer}\" is not there.");
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture);
        var name = string.Concat(jobName.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
        File.WriteAllBytes(Path.Combine(folder, $"{stamp}-{name}.prn"), data);
    }
}
