namespace QuavaRix.Domain.Banking;

/// <summary>The reasons a movement is recorded with, in the words the user reads.</summary>
/// <remarks>
/// Short lists, on purpose.
/// </remarks>
public static class BankEntryCategories
{
    /// <summary>
    /// These strings are stored with each entry and compared exactly in validation, so changing one
    /// refuses future entries that use the old text.
    /// </summary>
    public const string CashDeposit = "Cash Deposit";
    public const string CashWithdrawal = "Cash Withdrawal";
    public const string Cheque = "Cheque";
    public const string OnlineTransfer = "Online Transfer";
    public const string Other = "Other";

    /// <summary>The reasons a deposit is recorded with.</summary>
    public static readonly IReadOnlyList<string> MoneyIn =
    [
        CashDeposit,
        Cheque,
        OnlineTransfer,
        Other,
    ];

    /// <summary>The reasons a withdrawal is recorded with.</summary>
    public static readonly IReadOnlyList<string> MoneyOut =
    [
        CashWithdrawal,
        Cheque,
        OnlineTransfer,
        Other,
    ];

    /// <summary>The list to show for a direction of money.</summary>
    public static IReadOnlyList<string> For(string direction) => direction == "in" ? MoneyIn : MoneyOut;
}
