using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.Database;
using QuavaRix.Licensing;
using QuavaRix.Data.Server;

namespace QuavaRix.Desktop.Startup;

/// <summary>
/// The launch manager's application-facing seam (plan 8.1): everything the splash and the page
/// flow need that is not rendering.
/// </summary>
public interface IStartupFlow
{
    /// <summary>
    /// Every member with a body below is a default, so a flow that does not override it reports no
    /// problem, no notice, no host and refuses Admin sign-in.
    /// </summary>
    IMigrationProgress Migration { get; }

    /// <summary>
    /// The migration run's outcome when it did not adopt the data (a backup failure or a
    /// totals mismatch), else <see langword="null"/> (plan 8.5/8.6): the Home screen keeps its
    /// red banner and the totals snapshot from it.
    /// </summary>
    MigrationOutcome? MigrationProblem { get; }

    /// <summary>The local licence result after preparation, or <see langword="null"/> before it has run.</summary>
    LicenceGateResult? Licence { get; }

    /// <summary>The background online check — <see langword="null"/> until the app is unlocked (plan 8.1.3).</summary>
    Task<LicenceGateResult>? OnlineCheck { get; }

    /// <summary>
    /// Prepares everything that has to exist before the page flow runs: open the right database for the
    /// launch mode, run a still-pending migration, check the licence locally, and (only when unlocked)
    /// start the background online check. Each stage is reported through <paramref name="stage"/>.
    /// </summary>
    Task<StartupRoute> PrepareAsync(IProgress<string>? stage = null, CancellationToken ct = default);

    /// <summary>Continues after an admin-approved mismatch or a retried backup failure (plan 8.5/8.6): proceed to licence + login.</summary>
    Task<StartupRoute> ContinueAfterMigrationAsync(CancellationToken ct = default);

    /// <summary>
    /// Continues after the activation succeeds (plan 8.3C): writes the shop name once into the shop's own settings
    /// row if it is still fresh, re-checks the local licence, and updates the trial banner.
    /// </summary>
    Task OnActivatedAsync(string shopName, CancellationToken ct = default);

    /// <summary>
    /// At launch, the Database Doctor found no usable shop database on this PC. The Repair
    /// screen shows the plain repair message with the <c>SV-</c> code.
    /// </summary>
    ServerHealth? DatabaseProblem => null;

    /// <summary>
    /// The launch notice: plain words for the admin, shown on the Home screen as a banner, or
    /// <see langword="null"/> when there is none.
    /// </summary>
    string? StartupNotice => null;

    /// <summary>
    /// The shop database process. <see langword="null"/> on an Attach, <c>None</c> or a bare
    /// SQLite launch.
    /// </summary>
    ShopDatabaseHost? DatabaseHost => null;

    /// <summary>
    /// Lets a shop owner in when the totals differ (plan 8.5): the username and password must
    /// belong to an Admin account.
    /// <see langword="null"/> on success; otherwise the message, in plain words.
    /// </summary>
    Task<string?> VerifyAdminAsync(string username, string password, CancellationToken ct = default)
        => Task.FromResult<string?>("An Admin sign-in cannot be checked here. Call Fenrelia support.");
}
