using QuavaRix.Core;
using QuavaRix.Domain.Access;
using QuavaRix.Interop.Xlsx;

namespace QuavaRix.Interop.Export;

/// <summary>
/// Saving the builders' output and the UI strings around it. Saved files always carry the
/// <c>.xlsx</c> extension.
/// </summary>
public static class ExcelFiles
{
    public const string SaveDialogTitle = "Save Excel Report";
    public const string Saved = "File saved successfully";
    public const string Cancelled = "Export cancelled";

    /// <summary>
    /// Throws instead of returning a flag, so callers must check before building or saving a
    /// workbook.
    /// </summary>
    public static void RequireExport(UserAccount actor, Permissions permissions)
    {
        if (!permissions.Can(actor, AppAction.ExportReports))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.ExportReports));
        }
    }

    public static string Save(XlsxWorkbook workbook, string chosenPath)
    {
        // The extension check is case-sensitive, so a path ending ".XLSX" still gets ".xlsx"
        // appended.
        var target = chosenPath.EndsWith(".xlsx", StringComparison.Ordinal) ? chosenPath : chosenPath + ".xlsx";
        XlsxWriter.Save(workbook, target);
        // Returns the path actually written, which can differ from the chosen path.
        return target;
    }
}
