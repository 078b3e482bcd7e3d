using System.IO;
using System.Windows;
using System.Windows.Interop;
using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Startup;
using QuavaRix.Domain.Urdu;
using QuavaRix.Printing.Files;
using QuavaRix.Printing.Printers;
using QuavaRix.Printing.Receipts;
using QuavaRix.Printing.Render;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Printing;

/// <summary>
/// Registers the printing services and, when they are first built, the slip language.
/// </summary>
public sealed class PrintingModule : IDesktopModule
{
    /// <inheritdoc/>
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        services.AddSingleton<PrintServices>(sp =>
        {
            // The database is resolved on every call instead of being captured once, because
            // AppDatabase opens only after sign-in, which is later than this singleton may be
            // built.
            Func<AgroDatabase?> database = () =>
            {
                var current = sp.GetService<AppDatabase>();
                return current is not null && current.IsOpen ? current.Database : null;
            };

            // Slips print in Urdu when the shop's Urdu names can be read, otherwise in English.
            WpfComplexText.Install();
            SlipLanguage.Localize = receipt =>
            {
                try
                {
                    var open = database();
                    // No open database or no readable names both yield null, and the receipt is
                    // then printed unchanged in English.
                    var readings = open is null ? null : open.Read(UrduNames.ForSlips);
                    return readings is null ? receipt : UrduSlip.Translate(receipt, readings);
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // A language read that fails must not cost the cash tender its bill: English then.
                    AppLog.Warn("Urdu slip: printed in English (" + error.Message + ").");
                    return receipt;
                }
            };

            if (UsesSandbox(environment))
            {
                // A redirected environment keeps its own legacy paths; otherwise both roots go
                // under the system temp folder so that the sandbox writes nothing permanent.
                var paths = environment.IsRedirected ? environment.Legacy
                    : new Legacy.LegacyPaths(Path.Combine(Path.GetTempPath(), "QuavaRix-sandbox", "Roaming"),
                        Path.Combine(Path.GetTempPath(), "QuavaRix-sandbox", "Documents"), null);
                return SandboxPrinting.Create(database, new DocumentFolders(paths),
                    Path.Combine(paths.Documents, "AgriPOS", "Exports"));
            }

            return new PrintServices(
                database: database,
                printer: DocumentPrinter.CreateDefault(),
                folders: new DocumentFolders(environment.Legacy),
                share: new WindowsShareSheet(),
                excelDialog: new WindowsExcelSaveDialog(),
                ownerWindow: MainWindowHandle,
                // What is loaded right now, so the figures are read from the device that prints them.
                devicePrinter: () => sp.GetService<CounterDeviceStore>()?.Load().ReceiptPrinter);
        });
    }

    /// <summary>Whether printing goes to the sandbox's disposable temp folders.</summary>
    /// <remarks>Always false.</remarks>
    internal static bool UsesSandbox(AppEnvironment environment) => false;

    /// <summary>The main window's HWND for the printer's modal page-setup and the share sheet, or
    /// <see cref="IntPtr.Zero"/> before the window is up.</summary>
    private static IntPtr MainWindowHandle()
    {
        var window = System.Windows.Application.Current?.MainWindow;
        // The handle stays zero until the window has been shown, even though MainWindow is already
        // set.
        return window is null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
    }
}

/// <summary>Save dialog for the Excel report, owned by the main window when there is one.</summary>
public sealed class WindowsExcelSaveDialog : IExcelSaveDialog
{
    public string? Ask(string title, string suggestedFileName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            FileName = suggestedFileName,
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            AddExtension = false,
            OverwritePrompt = true,
        };

        var owner = System.Windows.Application.Current?.MainWindow;
        // ShowDialog returns a nullable bool; only an explicit true counts as a chosen file, so a
        // closed or cancelled dialog gives null.
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true
            ? dialog.FileName
            : null;
    }
}
