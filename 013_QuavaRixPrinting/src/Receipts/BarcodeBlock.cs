namespace QuavaRix.Printing.Receipts;

/// <summary>
/// A one-dimensional barcode strip, optionally captioned with its payload.
/// </summary>
public sealed record BarcodeBlock(string Payload, double Height = 36, bool ShowText = true) : ReceiptBlock
{
    /// <summary>
    /// Height and ShowText are left out, so the line is the same whether or not a caption prints.
    /// </summary>
    public override IEnumerable<string> Describe() { yield return "BARCODE " + Payload; }
}
