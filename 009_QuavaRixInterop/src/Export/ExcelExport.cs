using QuavaRix.Interop.Xlsx;

namespace QuavaRix.Interop.Export;

/// <summary>
/// What an export hands back: the workbook itself and the name it should be
/// saved under.
/// </summary>
public sealed record ExcelExport(XlsxWorkbook Workbook, string FileName);
