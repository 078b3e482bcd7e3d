/*
 * Holds the user-facing text for the data reset flow: fixed sentences as constants, and builders
 * that splice in a reason, a backup path, the shop name or a removed count. DataResetService uses
 * them for its exceptions and its outcome, and picks the Cleared and CannotBeUndone wording by
 * ResetScope.
 */
namespace QuavaRix.Domain.Maintenance;

/// <summary>
/// The sentences for this flow, in one place and in one copy.
/// </summary>
public static class DataResetMessages
{
    public const string NothingToClear = "There is nothing to clear — this shop has no data yet.";
    public const string CodeNotRight = "That code is not right for today. Please read the request code again.";
    public const string CloseAndReopen = "Please close and reopen QuavaRix.";
    public const string BackupSavedFirst = "A backup was saved first:";

    public static string BackupFailed(string reason) =>
        "Could not save a backup, so nothing was cleared.\n\n" + reason;

    /// <summary>
    /// A null backupPath prints as the word null rather than as a blank.
    /// </summary>
    public static string ResetDidNotFinish(string backupPath, string reason) =>
        "The reset did not finish.\n\nYour backup is safe at:\n" + (backupPath ?? "null") + "\n\n" + reason;

    public static string TypeShopName(string shopName) =>
        "Type the shop name to confirm:  " + shopName;

    /// <summary>
    /// Any scope besides Everything and FactoryReset, such as TransactionsOnly, takes the last arm;
    /// Cleared(TransactionsOnly, 42) reads "42 records cleared" and says products are kept.
    /// </summary>
    public static string Cleared(ResetScope scope, int removed) => scope switch
    {
        ResetScope.Everything =>
            $"{removed} records cleared. You can enter your real products and customers now.",

        ResetScope.FactoryReset =>
            $"{removed} records cleared. QuavaRix will start as a new install — you will be asked for your licence key and then to set the shop up.",

        _ =>
            $"{removed} records cleared. Your products and customers are still here, with their balances back to their opening figures.",
    };

    /// <summary>
    /// TransactionsOnly also falls to the default arm here, naming only transaction records.
    /// </summary>
    public static string CannotBeUndone(ResetScope scope) => scope switch
    {
        ResetScope.Everything => "All bills, khata, products, customers and suppliers will be cleared.",
        ResetScope.FactoryReset => "Everything goes: bills, khata, products, customers, your users and settings, the licence, and this computer’s counter setup. The software will start as a new install.",
        _ => "All bills, khata, day book and recovery entries will be cleared.",
    };
}
