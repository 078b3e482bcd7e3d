using System.Text.RegularExpressions;
using QuavaRix.Data;

namespace QuavaRix.Domain.Banking;

/// <summary>
/// Canonical storage key for an <see cref="AccountType"/>, and the only
/// place that mapping lives.
/// </summary>
public static class AccountTypes
{
    public const string BankKey = "bank";
    public const string WalletKey = "wallet";

    /// <summary>
    /// Every value other than Wallet is stored as "bank", matching FromKey's fallback, so any
    /// unknown key reads back as a bank.
    /// </summary>
    public static string Key(this AccountType type) =>
        type == AccountType.Wallet ? WalletKey : BankKey;

    /// <summary>Anything that isn't recognisably a wallet is a bank.</summary>
    public static AccountType FromKey(string? raw) =>
        (raw ?? string.Empty).Trim().ToLowerInvariant() == WalletKey
            ? AccountType.Wallet
            : AccountType.Bank;
}

/// <summary>
/// One row of <c>bank_accounts</c> — either a bank account or a mobile-money
/// wallet, sharing the same shape (see <see cref="AccountType"/>).
/// Comparing <see cref="Balance"/> with <see cref="OpeningBalance"/> gives
/// the account's net movement.
/// </summary>
public sealed partial record BankAccount(
    long Id,
    AccountType AccountType,
    string BankName,
    string AccountTitle,
    string? AccountNumber,
    string? Branch,
    decimal OpeningBalance,
    decimal Balance,
    string? Notes,
    bool IsActive,
    long? CreatedBy,
    string CreatedAt,
    string? UpdatedAt)
{
    /// <summary>A wallet: the account number is a phone number and isn't
    /// worth masking on the tile.</summary>
    public bool IsWallet => AccountType == AccountType.Wallet;

    /// <summary>The account number as shown to the user — masked to its
    /// last 4 digits for a bank account, verbatim for a wallet (whose
    /// number is a phone number a cashier reads out whole).</summary>
    public string MaskedNumber
    {
        get
        {
            // Only whitespace is stripped here, so dashes or other separators stay in the masked
            // text, unlike Label, which also drops them.
            var digits = Whitespace().Replace(AccountNumber ?? string.Empty, string.Empty);
            // Four or fewer characters are shown whole; masking them would hide nothing. A null
            // account number yields an empty string.
            if (IsWallet || digits.Length <= 4) return digits;
            // "PK12 3456 7890" becomes "•••• 7890": the spaces are removed before the last four
            // characters are taken.
            return "•••• " + digits[^4..];
        }
    }

    /// <summary>"Bank ••1234" — the single string every picker, slip and
    /// receipt uses to name an account unambiguously.</summary>
    public string ShortLabel => Label(BankName, AccountNumber);

    /// <summary>
    /// Net change since the account was opened: the signed difference
    /// between the balance and the opening balance.
    /// </summary>
    public decimal NetMovement => Balance - OpeningBalance;

    /// <summary>
    /// Label as plain text, given a bank name and account number. Lets a
    /// caller that's holding denormalised columns (a slip reloaded from the
    /// database, a sale record) produce the same string as
    /// <see cref="ShortLabel"/>.
    /// </summary>
    public static string ShortLabelFrom(string? bankName, string? accountNumber)
    {
        // No bank name means no label: an empty string is returned.
        var name = (bankName ?? string.Empty).Trim();
        // Label assumes a non-empty name; a blank one would give a label like " ••1234".
        if (name.Length == 0) return string.Empty;
        return Label(name, accountNumber);
    }

    /// <summary>
    /// A similar label, built in SQL for list/report queries — so a grid never
    /// has to load every account row just to show "Bank ••1234" next to a
    /// transaction. The arguments are column names, never caller input.
    /// </summary>
    public static string ShortLabelSql(string bankNameColumn = "ba.bank_name",
                                       string accountNumberColumn = "ba.account_number") =>
        $"CASE WHEN LENGTH(COALESCE({accountNumberColumn}, '')) < 4 THEN {bankNameColumn} " +
        $"ELSE {bankNameColumn} || ' ' || '••' || SUBSTR({accountNumberColumn}, LENGTH({accountNumberColumn}) - 3) END";

    private static string Label(string bankName, string? accountNumber)
    {
        var digits = NotAlphanumeric().Replace(accountNumber ?? string.Empty, string.Empty);
        // Only letters and digits count, so "12-34-5678" gives "Bank ••5678" while "1-2-3" (three
        // characters) gives just the bank name.
        return digits.Length < 4 ? bankName : bankName + " ••" + digits[^4..];
    }

    [GeneratedRegex(@"\s")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"[^0-9A-Za-z]")]
    private static partial Regex NotAlphanumeric();

    /// <summary>
    /// is_active defaults to true when the column is missing or null, so rows written without it
    /// count as active.
    /// </summary>
    internal static BankAccount FromRow(DbRow r) => new(
        r.Long("id"),
        AccountTypes.FromKey(r.Text("account_type")),
        r.TextOrEmpty("bank_name"),
        r.TextOrEmpty("account_title"),
        r.Text("account_number"),
        r.Text("branch"),
        r.Dec("opening_balance"),
        r.Dec("balance"),
        r.Text("notes"),
        r.Bool("is_active", true),
        r.NullableLong("created_by"),
        r.TextOrEmpty("created_at"),
        r.Text("updated_at"));
}
