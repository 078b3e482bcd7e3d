namespace QuavaRix.Domain.Banking;

/// <summary>
/// Which way money flows through a bank account (<c>bank_transactions.direction</c>).
/// Build 7 stored these exact values on <c>BankAmount.Direction</c>.
/// </summary>
public static class BankDirections
{
    /// <summary>
    /// Lowercase stored values; the direction column is matched against these exact strings.
    /// </summary>
    public const string In = "in";

    public const string Out = "out";
}
