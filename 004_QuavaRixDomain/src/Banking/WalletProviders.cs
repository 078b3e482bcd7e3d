namespace QuavaRix.Domain.Banking;

/// <summary>
/// The mobile-money providers a <see cref="AccountType.Wallet"/> account
/// is drawn from. <see cref="Other"/> is how anything not listed gets
/// entered.
/// </summary>
public static class WalletProviders
{
    /// <summary>
    /// These strings are the provider names as offered in the picker; changing one changes what new
    /// accounts are saved with.
    /// </summary>
    public const string Easypaisa = "Easypaisa";
    public const string JazzCash = "JazzCash";
    public const string SadaPay = "SadaPay";
    public const string NayaPay = "NayaPay";
    public const string UPaisa = "UPaisa";
    /// <summary>The escape hatch for a provider not listed above.</summary>
    public const string Other = "Other Wallet";

    /// <summary>
    /// What the picker offers, in this order, with "Other" always last.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Easypaisa,
        JazzCash,
        SadaPay,
        NayaPay,
        UPaisa,
        Other,
    ];

}
