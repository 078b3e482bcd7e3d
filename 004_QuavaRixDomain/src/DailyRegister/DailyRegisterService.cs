using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Core;

namespace QuavaRix.Domain.DailyRegister;

/// <summary>
/// Serves the cash-up register — one flat ledger of the day's money
/// movements across every kind of ledger in the system.
/// </summary>
public sealed class DailyRegisterService
{
    private readonly AgroDatabase database;

    public DailyRegisterService(AgroDatabase database)
    {
        this.database = database;
    }

    /// <summary>
    /// The entries in one inclusive calendar range — a single day, or any span of
    /// days: one query fetches the whole range rather than having the caller loop.
    /// </summary>
    public RegisterDay Load(UserAccount user, Permissions permissions, DateOnly from, DateOnly to)
    {
        // The permission check runs before any database read, so a denied user never touches the
        // session. A null permissions object throws ArgumentNullException rather than
        // DomainException.
        Require(user, permissions);
        return database.Read(session => DailyRegisterRepository.Load(session, from, to));
    }

    /// <summary>Today's register.</summary>
    public RegisterDay Today(UserAccount user, Permissions permissions)
    {
        // Today comes from the database clock, so today's view follows that clock rather than the
        // machine's local date.
        var today = database.Clock.Today;
        return Load(user, permissions, today, today);
    }

    private static void Require(UserAccount user, Permissions permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);

        // A denial throws DomainException with the code "permission_denied" and the reason text
        // for this action. Nothing is returned empty.
        if (!permissions.Can(user, AppAction.ViewDailyRegister))
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.ViewDailyRegister));
    }
}
