namespace QuavaRix.Printing.Receipts;

/// <summary>One table row: its cells, plus any sub-lines printed beneath it.</summary>
public sealed record ReceiptRow(IReadOnlyList<ReceiptCell> Cells, IReadOnlyList<ReceiptCell> SubLines);
