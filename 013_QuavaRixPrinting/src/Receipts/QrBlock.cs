namespace QuavaRix.Printing.Receipts;

/// <summary>
/// A square two-dimensional code.
/// </summary>
public sealed record QrBlock(string Payload, double SizeMm = 25) : ReceiptBlock
{
    /// <summary>
    /// Only the payload is listed. The size does not appear.
    /// </summary>
    public override IEnumerable<string> Describe() { yield return "QR " + Payload; }
}
