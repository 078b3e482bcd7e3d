namespace QuavaRix.Printing.Receipts;

/// <summary>
/// Who a printed document says made it. One definition, so every layout prints the same line.
/// </summary>
public static class Branding
{
    /// <summary>
    /// The product's name — not the shop's, which the shop carries on its own.
    /// </summary>
    public const string SoftwareName = "QuavaRix";
    /// <summary>
    /// Kept as a constant beside the name so the credit line can be composed at compile time.
    /// </summary>
    public const string ProductWebsite = "quavarix.example";

    /// <summary>The one-liner printed at the foot of every document.</summary>
    public const string CreditLine = $"{SoftwareName} · {ProductWebsite}";
}
