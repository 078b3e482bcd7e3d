/*
 * Immutable records for receipt table columns, with optional width, and cells.
 */
namespace QuavaRix.Printing.Receipts;

public sealed record ReceiptColumn(string Header, ReceiptAlign Align = ReceiptAlign.Left, double? Width = null);

public sealed record ReceiptCell(string Text, double Size, bool Bold = false, int MaxLines = 0);
