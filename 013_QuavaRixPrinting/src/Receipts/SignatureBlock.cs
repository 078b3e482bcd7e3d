namespace QuavaRix.Printing.Receipts;

/// <summary>
/// Left/right footer labels drawn in the given <see cref="SignatureStyle"/>.
/// </summary>
public sealed record SignatureBlock(string Left, string Right, SignatureStyle Style) : ReceiptBlock
{
    /// <summary>
    /// Always one line. The style is left out, so two blocks differing only in style describe the
    /// same.
    /// </summary>
    public override IEnumerable<string> Describe()
    {
        yield return "SIGN " + Left + " / " + Right;
    }
}
