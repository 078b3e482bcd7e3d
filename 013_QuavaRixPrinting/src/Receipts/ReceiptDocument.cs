/*
 * Models a receipt as a named print job holding an ordered list of blocks. Each block describes
 * itself as text lines, and Describe joins those lines into one list.
 */
namespace QuavaRix.Printing.Receipts;

public sealed record ReceiptDocument(string JobName, IReadOnlyList<ReceiptBlock> Blocks)
{
    public const double PaperWidthMm = 80;
    
    public const double PrintableWidthMm = 72;
    
    /// <summary>
    /// Each block's lines are flattened into one list, in block order.
    /// </summary>
    public IReadOnlyList<string> Describe() => [.. Blocks.SelectMany(b => b.Describe())];
    
    public bool RightToLeft { get; init; }
}

public abstract record ReceiptBlock
{
    public abstract IEnumerable<string> Describe();
    
    /// <summary>
    /// Uses invariant culture and at most two decimals, e.g. 9.5 gives "9.5" and 11.0 gives "11".
    /// </summary>
    internal static string Pt(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    
    internal static string Weight(bool bold, double size) => (bold ? "B" : "R") + Pt(size);
}

public sealed record TextBlock(
    string Text,
    double Size,
    bool Bold = false,
    ReceiptAlign Align = ReceiptAlign.Left,
    int MaxLines = 0,
    double LetterSpacing = 0)
    : ReceiptBlock
{
    public override IEnumerable<string> Describe()
    {
        // The first letter of the alignment name is used, e.g. Center bold 11.5 gives "TEXT C
        // B11.5 " followed by the text.
        yield return $"TEXT {Align.ToString()[0]} {Weight(Bold, Size)} {Text}";
    }
}
