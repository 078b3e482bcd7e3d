namespace QuavaRix.Printing.Receipts;

/// <summary>
/// Which way a receipt's cells sit.
/// </summary>
public enum ReceiptAlign
{
    Left,
    /// <summary>
    /// Centres the cell's content between its edges.
    /// </summary>
    Center,
    Right
}
