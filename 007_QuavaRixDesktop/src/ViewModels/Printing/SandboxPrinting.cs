using QuavaRix.Data;
using QuavaRix.Desktop;
using QuavaRix.Printing.Files;
using QuavaRix.Printing.Printers;
using QuavaRix.Printing.Settings;

namespace QuavaRix.Desktop.ViewModels.Printing;

/// <summary>
/// The printing graph the sandboxed workspace is handed, never touching a real printer, the print
/// queue, or a share sheet.
/// </summary>
public static class SandboxPrinting
{
    /// <summary>Two invented printers: a thermal one and a PDF one.</summary>
    public static readonly IReadOnlyList<string> Printers = ["Sandbox POS-80", "Sandbox PDF"];

    /// <summary>
    /// The sandboxed services, with an Excel dialog that saves into <paramref name="exportsFolder"/>.
    /// </summary>
    public static PrintServices Create(
        Func<AgroDatabase> database,
        DocumentFolders folders,
        string exportsFolder) =>
        Create(database, folders, new SandboxExcelDialog(exportsFolder)).Services;

    /// <summary>
    /// The kit, including the doubles behind it, so a test can assert against what could have
    /// reached the printer and change printers at runtime. The printer list defaults to
    /// <see cref="Printers"/>; <paramref name="device"/> to <see cref="DevicePrintSettings.Default"/>.
    /// </summary>
    public static SandboxKit Create(
        Func<AgroDatabase> database,
        DocumentFolders folders,
        SandboxExcelDialog excel,
        IReadOnlyList<string>? printers = null,
        Func<DevicePrintSettings>? device = null)
    {
        // A test may pass its own printer list; otherwise the two sandbox printers are offered.
        var catalog = new SandboxPrinterCatalog(printers ?? Printers);
        var queue = new SandboxQueuePrinter();
        var raw = new SandboxRawPort();
        var dialog = new SandboxPrintDialog();
        var share = new SandboxShare();
        // Without a device, every call gets DevicePrintSettings.Default.
        var printer = new DocumentPrinter(catalog, queue, raw, dialog, device ?? (() => DevicePrintSettings.Default));
        // The window handle is a fixed non-zero value, so no real window is involved.
        var services = new PrintServices(database, printer, folders, share, excel, () => new IntPtr(1));
        // The doubles are returned alongside the services so a test can inspect what was sent to
        // each one.
        return new SandboxKit(services, catalog, queue, raw, dialog, share, excel);
    }
}
