namespace QuavaRix.Domain.Payments;

/// <summary>
/// The canonical payment-method vocabulary — one definition for the UI, the SQL predicates, and every writer... so "Easypaisa" typed in one place can never be "EasyPaisa" in another.
/// </summary>
public static class PaymentMethods
{
    public const string Cash = "Cash";
    public const string Easypaisa = "Easypaisa";
    public const string JazzCash = "JazzCash";
    public const string BankTransfer = "Bank Transfer";
    public const string Cheque = "Cheque";
    public const string Other = "Other";

    /// <summary>
    /// "From advance" — settled by drawing down a credit the customer holds with us, so no new money moves. See <see cref="IsFromAdvance"/>.
    /// </summary>
    public const string Advance = "Advance";

    /// <summary>All modes, in display order — for the UI. Leaves out <see cref="Advance"/>.</summary>
    public static readonly IReadOnlyList<string> All = [Cash, Easypaisa, JazzCash, BankTransfer, Cheque, Other];

    /// <summary>
    /// Every mode that can be stored, in display order — <see cref="All"/> plus <see cref="Advance"/>.
    /// </summary>
    /// <remarks>
    /// This is <see cref="Normalise"/>'s allow-list: a mode stored but missing here is turned into <see cref="Other"/> the next time the row
    /// is normalised.
    /// </remarks>
    public static readonly IReadOnlyList<string> AllStored = [.. All, Advance];

    /// <summary>
    /// Blank or whitespace modes resolve to this value, both in Normalise and in IsCash.
    /// </summary>
    public const string Fallback = Cash;

    /// <summary>
    /// The modes to offer: all of them, less <see cref="Cheque"/> when the cheque module is off.
    /// </summary>
    public static IReadOnlyList<string> Offered(bool chequeModule)
    {
        if (!chequeModule)
        {
            // This returns a new list each call, in All's display order with Cheque left out.
            return [.. All.Where(m => m != Cheque)];
        }

        return All; // includes Other and Cheque.
    }

    /// <summary>Whether a stored method is cash (blank, null or "Cash"). Matches the SQL <see cref="SqlIsCash"/> predicate.</summary>
    public static bool IsCash(string? method) => string.IsNullOrWhiteSpace(method) || method == Cash;

    /// <summary>Whether money moved through a bank/wallet — anything that is neither cash nor an advance draw-down.</summary>
    public static bool IsBanked(string? method) => !IsCash(method) && !IsFromAdvance(method);

    /// <summary>
    /// Whether a stored method is an advance draw-down: FROM the customer's credit balance, so the customer hands over nothing and no till/bank moves.
    /// </summary>
    public static bool IsFromAdvance(string? method) => (method ?? string.Empty).Trim() == Advance;

    /// <summary>The trimmed mode as typed — but only one this app offers. Anything else becomes <see cref="Other"/>.</summary>
    /// <remarks>
    /// An allow-list, not a trim: a row that comes back as "Cheque #CHQ-4471" is read as <see cref="Other"/>, never relabelled as cash.
    /// Blank reads as <see cref="Fallback"/>.
    /// </remarks>
    public static string Normalise(string? raw)
    {
        string mode = (raw ?? string.Empty).Trim();
        if (mode.Length == 0)
        {
            return Fallback;
        }

        // The match is ordinal and case-sensitive, so "cash" or "EasyPaisa" becomes Other.
        return AllStored.Contains(mode) ? mode : Other;
    }

    /// <summary>How a mode should READ on a printed receipt: the cash cases say nothing; anything else is named.</summary>
    /// <remarks>
    /// Normalised first, so a row that was once saved blank reads as cash.
    /// </remarks>
    public static string? ReceiptLabel(string? method)
    {
        string normalised = Normalise(method);
        // Because Normalise runs first, null, blank and "Cash" all return null, which means no
        // label is printed.
        return normalised == Cash ? null : normalised;
    }

    /// <summary>
    /// SQL predicate for "cash" — matching table-qualified column like <c>s.payment_mode</c> or unqualified <c>payment_mode</c>.
    /// </summary>
    public static string SqlIsCash(string column = "payment_mode") => $"({column} IS NULL OR {column} = '' OR {column} = '{Cash}')";

    /// <summary>SQL predicate for "from advance" — a draw-down that moves no money (payables / reports subtract these).</summary>
    public static string SqlIsFromAdvance(string column = "payment_mode") => $"({column} = '{Advance}')";
}
