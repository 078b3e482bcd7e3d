using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.WhatsApp;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Exactly one database behind the app. On the server app it is the local file; on a till
/// it is the network connection to the server, and a dead server surfaces as
/// <see cref="ServerLost"/>.
/// </summary>
public sealed class AppDatabase
{
    /// <summary>
    /// All three stay null until Wire runs; the properties below throw rather than hand out a
    /// half-open store.
    /// </summary>
    private AgroDatabase? _database;
    private UserRepository? _users;
    private SignInService? _signIn;

    /// <summary>
    /// Without a branch session, a fresh one is made, so Branches is never null.
    /// </summary>
    public AppDatabase(IClock clock, BranchSession? branches = null)
    {
        Clock = clock;
        Branches = branches ?? new BranchSession();
    }

    public IClock Clock { get; }

    /// <summary>
    /// The active branch. The server app loads it from its own database when the database
    /// is wired; a till does not load it here.
    /// </summary>
    public BranchSession Branches { get; }

    /// <summary>
    /// Raised when the open database reports that its connection to the server is lost,
    /// as long as that database is still the one behind the app.
    /// </summary>
    public event EventHandler<Exception>? ServerLost;

    public bool IsOpen => _database is not null;

    /// <summary>
    /// Throws until Open or OpenRemote has wired a database; check IsOpen first where that can
    /// happen.
    /// </summary>
    public AgroDatabase Database => _database
        ?? throw new InvalidOperationException("The database is not open yet (the first-run migration has not finished).");

    /// <summary>The user and role store over the open database.</summary>
    public UserRepository Users => _users
        ?? throw new InvalidOperationException("The database is not open yet.");

    /// <summary>The sign-in service over the open database.</summary>
    public SignInService SignIn => _signIn
        ?? throw new InvalidOperationException("The database is not open yet.");

    /// <summary>A settings reader over the open database.</summary>
    public SettingsRepository Settings => new(Database);

    /// <summary>True when this database is the network connection of a till rather than its
    /// own file.</summary>
    public bool IsTill => _database?.IsRemote == true;

    /// <summary>Opens (or creates) the SQLite file directly.</summary>
    public void Open(string path)
    {
        Open(DatabaseTarget.SqliteFile(path));
    }

    /// <summary>Opens the given target; a target equal to the one already open is left as it is.</summary>
    public void Open(DatabaseTarget target)
    {
        // Targets are compared by their text, ignoring case, so the same path spelled in another
        // case is not reopened.
        DatabaseTarget? current = _database?.Target;
        if (current is not null
            && string.Equals(current.ToString(), target.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Wire replaces the current database even when it differs only in engine.
        Wire(new AgroDatabase(target, Clock));
    }

    /// <summary>Which engine the open database speaks.</summary>
    public DbEngineKind Engine => _database?.Engine ?? DbEngineKind.Sqlite;

    /// <summary>A till's network world: the connection to the server is the database.</summary>
    public void OpenRemote(IRemoteDatabase remote, CounterIdentity counter)
    {
        Wire(new AgroDatabase(remote, counter, Clock));
    }

    /// <summary>
    /// The sign-in service, users and database are set before the branch load and the ServerLost
    /// hook, so anything those touch sees the new database.
    /// </summary>
    private void Wire(AgroDatabase database)
    {
        UserRepository users = new(database);
        _signIn = new SignInService(users, database, Clock)
        {
            // Role permissions are refreshed at sign-in. A failure leaves sign-in working as legacy.
            SeedRoles = session =>
            {
                // A non-null result is a failure message; sign-in is not blocked by it.
                string? failure = QuavaRix.Data.Legacy.LegacyRoleSeeding.RefreshPermissions(session);
                if (failure is not null)
                {
                    Startup.AppLog.Warn("Role seeding at sign-in did not finish (sign-in continues, as legacy): " + failure);
                }
            },
        };
        _users = users;
        _database = database;
        database.OutboxObserver = new WhatsAppEnqueuer(message => Startup.AppLog.Warn(message));
        if (!database.IsRemote)
        {
            // Only a local database loads the branch here.
            Branches.Load(database);
        }

        // The handler stays attached to a database after it is replaced; the reference check keeps
        // a stale connection from raising ServerLost for the current one.
        database.ServerLost += (_, exception) =>
        {
            if (ReferenceEquals(_database, database))
            {
                ServerLost?.Invoke(this, exception);
            }
        };
    }

    /// <summary>
    /// The compatibility level recorded in the open database.
    /// </summary>
    public int RecordedCompatLevel()
    {
        // Throws when no database is open, through Database.
        return Database.Read(V2Schema.RecordedCompat);
    }
}
