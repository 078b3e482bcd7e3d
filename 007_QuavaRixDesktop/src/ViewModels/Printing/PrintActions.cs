namespace QuavaRix.Desktop.ViewModels.Printing;

/// <summary>What a print or export button's click handler does once its fixed steps are done: guard the feature, run the
/// action and tell the operator it worked, or report the failure. Given the button, the handler collapses to a call or two
/// plus the per-action bits.</summary>
public static class PrintActions
{
    /// <summary>Checks that the current role may export data; otherwise shows a <paramref name="title"/>-labelled
    /// warning toast that says why it was denied.</summary>
    /// <returns>False when the current role must not print or save (the toast is already shown);
    /// true when the action may run.</returns>
    public static bool Guard(Desktop.Services.AppServices app, string title)
    {
        ArgumentNullException.ThrowIfNull(app);
        // The "exportData" capability gates printing and saving alike, so one denial reason covers
        // every print and export button.
        if (app.Shell.Can("exportData")) return true;
        app.Toasts.Warning(Domain.Access.Permissions.DenialReason(Domain.Access.AppAction.ExportData), title);
        return false;
    }

    /// <summary>Prints an A4 document. A failed print is logged and shown as a
    /// <paramref name="title"/>-labelled error toast that says why.</summary>
    /// <returns>True when printing did not fail.</returns>
    public static async Task<bool> PrintAsync(Desktop.Services.AppServices app, PrintServices printing,
        Func<QuavaRix.Printing.Data.PrintDataReader, QuavaRix.Printing.Layout.PrintDocument> build, string title,
        Func<Exception, string>? failed = null)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(printing);
        try
        {
            // The PrintOutcome is discarded: a cancelled or refused sheet still counts as not
            // failed and returns true.
            await printing.PrintA4Async(build);
            return true;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Desktop.Startup.AppLog.Error("Printing (" + title + ")", error);
            // A caller-supplied message builder replaces the generic "Print failed" text, for
            // example to report a PDF failure instead.
            app.Toasts.Error((failed ?? PrintMessages.PrintFailed)(error), title);
            return false;
        }
    }

    /// <summary>Exports an Excel workbook, with
    /// <paramref name="title"/>-labelled toasts: save dialog cancelled
    /// (Info "Export cancelled", title) → returns null; success (Success "File saved successfully", title) → path; errors
    /// (Error PrintMessages.ExcelFailed(e), title) + log.</summary>
    /// <returns>The saved workbook's path; or null when the operator cancels the save dialog
    /// (toasted) or the export fails (toasted + logged).</returns>
    public static async Task<string?> ExportAsync(Desktop.Services.AppServices app, PrintServices printing,
        Func<ExportSource, Interop.Export.ExcelExport> build, string title)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(printing);
        try
        {
            var saved = await printing.ExportExcelAsync(build);
            // A null path from the service means the operator dismissed the save dialog, which is
            // reported as a cancel rather than an error.
            if (saved is null)
            {
                app.Toasts.Info("Export cancelled", title);
                return null;
            }

            app.Toasts.Success("File saved successfully", title);
            return saved;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Desktop.Startup.AppLog.Error("Exporting (" + title + ")", error);
            app.Toasts.Error(PrintMessages.ExcelFailed(error), title);
            return null;
        }
    }
}
