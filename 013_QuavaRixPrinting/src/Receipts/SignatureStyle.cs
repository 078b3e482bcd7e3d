namespace QuavaRix.Printing.Receipts;

/// <summary>
/// Which of a receipt's two signature slots a panel sits in.
/// </summary>
public enum SignatureStyle
{
    Short,

    /// <summary>
    /// The wider of the receipt's two signature slots.
    /// </summary>
    Wide
}
