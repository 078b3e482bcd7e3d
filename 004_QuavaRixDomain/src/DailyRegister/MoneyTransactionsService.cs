using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// Loads the ledger for a date range, for users allowed to view the Daily Register.
/// </summary>
public sealed class MoneyTransactionsService(AgroDatabase database)
{
    public IReadOnlyList<MoneyTransaction> Load(UserAccount? user, Permissions permissions, DateOnly from, DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // A missing user is refused in the same way as a user without the permission, so an
        // anonymous caller never reaches the database.
        if (user is null || !permissions.Can(user, AppAction.ViewDailyRegister))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.ViewDailyRegister));
        }
        // The whole ledger is assembled inside one read session, so every source query sees the
        // same store.
        return database.Read(s => MoneyTransactions.Load(s, from, to));
    }
}
