using System;
using System.Threading.Tasks;
using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.Cloud;
using QuavaRix.Desktop.Startup;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Maintenance;
using QuavaRix.Domain.Settings;
using QuavaRix.Interop.Import;
using QuavaRix.Legacy;
using QuavaRix.Licensing;
using QuavaRix.Migration.ServerBackup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Admin;

/// <summary>
/// Everything the System section works over: the open shop's data, the folders for its backups,
/// the safety copies, and the licence objects. Wires the data and the staff in.
///
/// The backup services over the data are built on first use and rebuilt whenever a different
/// database is open.
/// </summary>
public sealed class SystemBackend
{
    /// <summary>
    /// Shown wherever a member needs the open data and none is open.
    /// </summary>
    public const string NotOpenMessage = "The shop's data is not open yet. Close QuavaRix and open it again.";

    private readonly Func<AgroDatabase?> _database;
    private readonly Func<LicenceApiClient?> _api;
    private readonly IBackupStatusStore _status;
    private (AgroDatabase Db, ILocalBackups Local, IBackupRestore Restore, CloudBackupService? Cloud)? _backup;
    private readonly object _gate = new();

    /// <summary>What a copies folder is: synced by OneDrive, iCloud, or Dropbox. Seamable — the
    /// backup UI asks about the folder the shop chose.</summary>
    public Func<string, SyncedFolder> DetectSyncedFolder { get; init; } =
        path => SyncedFolders.Detect(path);

    /// <summary>
    /// The database and the licence connection are taken as getters and read on every use, so the
    /// backend follows whatever the shell has open now rather than what was open when it was built.
    /// </summary>
    public SystemBackend(Func<AgroDatabase?> database, LegacyPaths paths, Func<LicenceApiClient?> api,
        ILicenceStore licence, IMachineIdentity machine, IClock clock, IBackupStatusStore status, string appVersion)
    {
        _database = database;
        Paths = paths;
        _api = api;
        Licence = licence;
        Machine = machine;
        Clock = clock;
        _status = status;
        AppVersion = appVersion;
    }

    /// <summary>A system backend over a database the caller already holds — the same instances the
    /// services were built over.</summary>
    public static SystemBackend Over(AgroDatabase database, LegacyPaths paths,
        LicenceApiClient? api = null, ILicenceStore? licence = null, IMachineIdentity? machine = null,
        IBackupStatusStore? status = null) =>
        new(() => database,
            paths,
            () => api,
            licence ?? new InMemoryLicenceStore(),
            machine ?? new LegacyMachineIdentity(() => "IB-0000-0000-0000-0000"),
            database.Clock,
            status ?? new InMemoryBackupStatusStore(),
            appVersion: "2.0.0");

    /// <summary>Raised after a restore replaces the data the office is working in.</summary>
    public event EventHandler? Restored;

    /// <summary>Runs once a restore leaves the open shop's activation missing — set by the shell
    /// to the gate re-check.</summary>
    public Func<string, Task>? Activated { get; set; }

    public LegacyPaths Paths { get; }
    public ILicenceStore Licence { get; }
    public IMachineIdentity Machine { get; }
    public IClock Clock { get; }
    public string AppVersion { get; }

    public LicenceApiClient? Api => _api();

    /// <summary>The operating-licence gate over this backend's own connection; null without one.</summary>
    public LicenceGate? Gate => Api is { } api ? new LicenceGate(api, Licence, Machine, Clock) : null;

    /// <summary>Whether the shop's data is open.</summary>
    public bool IsOpen => _database() is not null;

    /// <summary>The open data. Until something is open there is no shop's data to act on.</summary>
    public AgroDatabase Db => _database() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>Whether the open data is the office's over the network — a till.</summary>
    public bool IsTill => _database()?.IsRemote == true;
    /// <summary>
    /// A new repository over the open data on every read; reading it with nothing open throws the
    /// not-open message.
    /// </summary>
    public SettingsRepository Settings => new(Db);

    /// <summary>The staff accounts over the open data.</summary>
    public UserRepository Users => new(Db);

    /// <summary>The roles over the open data.</summary>
    public RoleRepository Roles => new(Db);

    /// <summary>The import service over the open data.</summary>
    public ImportService Import => new(Db);

    /// <summary>The permissions, loaded from the permission map of every role in the open data.</summary>
    public Permissions LoadPermissions() =>
        Permissions.Loaded(Db.Read(RoleReader.PermissionMap));

    /// <summary>Where a second copy of every backup is mirrored, when the manager chose one; null
    /// keeps the folder under Documents only.</summary>
    public string? BackupCopiesFolder { get; init; }

    /// <summary>Whether the backups folder sits in an iCloud, OneDrive or Dropbox synced folder.</summary>
    public SyncedFolder BackupFolderSync => DetectSyncedFolder(
        BackupFolders.UnderDocuments(Paths.Documents).BackupsFolder);

    /// <summary>Local backups and the safety copies a restore writes first.</summary>
    public ILocalBackups LocalBackups => BackupServices().Local;

    public IBackupRestore RestoreService => BackupServices().Restore;

    /// <summary>Whether the open data is the office server's PostgreSQL database — the section
    /// switches between the dumps the server runs and the folder on this machine.</summary>
    public bool OnServer => _database() is { Engine: DbEngineKind.PostgreSql };

    /// <summary>The office's backups in the cloud — null without a licence connection.</summary>
    public CloudBackupService? CloudBackups => BackupServices().Cloud;

    /// <summary>The most recent cloud-backup outcome, read from disk.</summary>
    public BackupStatus BackupStatus => _status.Load();

    /// <summary>
    /// The local-backup, restore and cloud services over the open data. On the server engine they
    /// are the PostgreSQL dump and restore, the dump running as the backup role with the secret
    /// read from the machine's file; otherwise they work over the local database file.
    /// </summary>
    private (AgroDatabase Db, ILocalBackups Local, IBackupRestore Restore, CloudBackupService? Cloud) BackupServices()
    {
        // Read before the lock, so a closed database throws the not-open message and no services
        // are built or cached.
        var db = Db;
        lock (_gate)
        {
            // The cache is keyed on the database instance itself: when the getter starts returning
            // a different AgroDatabase, every service is rebuilt over it, and the old ones are
            // dropped rather than reused over the wrong data.
            if (_backup is { } built && ReferenceEquals(built.Db, db))
            {
                return built;
            }

            var folders = BackupFolders.UnderDocuments(Paths.Documents);
            // The Multi-Counter product keeps the multi-counter file; every other one the single-counter file.
            var lineage = Paths.Product == LegacyProduct.MultiBranch
                ? LegacyLineage.MultiCounter
                : LegacyLineage.SingleCounter;

            ILocalBackups local;
            IBackupRestore restore;
            if (db.Engine == DbEngineKind.PostgreSql)
            {
                var role = LocalServerConfig.Read(LocalServerPaths.ForMachine());
                var pg = PgTools.Find(role);
                // Without a role file there is no secret to look for; the dump then runs without a
                // dedicated role.
                var secret = role is null ? null : ServerSecrets.Read(LocalServerPaths.ForMachine().BackupSecretFile);

                // The dump role is set only when both the role and its secret were read; either
                // missing leaves it null.
                local = new PgBackupService(db, folders, Clock, pg, AppVersion)
                {
                    DumpRole = role is null || secret is null ? null : (role.BackupRole, secret),
                };
                restore = new PgRestoreService(db, folders, Clock, pg, AppVersion, lineage);
            }
            else
            {
                local = new LocalBackupService(db, folders, Clock);
                restore = new RestoreService(db, folders, Clock, AppVersion) { Lineage = lineage };
            }

            // Wraps whichever local service was chosen, so the mirrored copy applies to both the
            // server dumps and the local file backups.
            if (BackupCopiesFolder is { } copies)
            {
                local = new LocalCopyBackups(local, copies, DetectSyncedFolder);
            }

            // Each rebuild creates a fresh restore service, so this handler is attached once per
            // build; a restore from an older, dropped service no longer reaches the section.
            restore.Restored += (_, _) => Restored?.Invoke(this, EventArgs.Empty);
            // Read at build time only: a licence connection that appears later gives no cloud
            // service until a different database causes a rebuild.
            var api = _api();
            var cloud = api is null ? null : new CloudBackupService(
                db, api, Licence, local, restore, _status, Clock, null);

            // Cached together with the database it was built for, so the reference check above can
            // tell the services are still current.
            _backup = (db, local, restore, cloud);
            return _backup.Value;
        }
    }

    /// <summary>The data-reset service's callbacks bound to the identity and the registry: this
    /// device's machine id for the request code, the last activation cleared so the shop opens at
    /// the activation screen, and the safety copy written through the same backup service the
    /// screen's own button uses.</summary>
    public DataResetService DataReset() => new(
        Db,
        new WipeCodes(Machine, Clock),
        new DelegateResetBackup(() => LocalBackups.CreateLocalBackup()),
        new LicenceIdentityReset(Licence));
}

/// <summary>
/// The wipe codes: the request code and the authorisation check are both worked out from this
/// device's machine id and the clock.
/// </summary>
public sealed class WipeCodes : IWipeCodeAuthority
{
    private readonly IMachineIdentity _machine;
    private readonly IClock _clock;

    public WipeCodes(IMachineIdentity machine, IClock clock)
    {
        _machine = machine;
        _clock = clock;
    }

    /// <summary>
    /// Both the request code and the check read the machine id and the clock on each call, so a
    /// code asked for now is verified against the same device.
    /// </summary>
    public string RequestCode() => SupportCodes.WipeRequestCode(_machine.GetMachineId(), _clock);

    public bool Verify(string entered) => SupportCodes.VerifyWipeAuth(_machine.GetMachineId(), entered, _clock);
}

/// <summary>
/// The data reset's activation re-arm: the recorded activation is cleared, so on the next launch
/// the shop opens at the activation screen.
/// </summary>
public sealed class LicenceIdentityReset : IMachineIdentityReset
{
    private readonly ILicenceStore _store;

    public LicenceIdentityReset(ILicenceStore store)
    {
        _store = store;
    }

    public void ClearMachineIdentity()
    {
        // Blocks on the async store because the reset callback is synchronous; the state is loaded
        // first so only the activation is cleared and the rest of the stored licence is written
        // back unchanged.
        var state = _store.LoadAsync().AsTask().GetAwaiter().GetResult();
        _store.SaveAsync(state.WithActivationCleared()).AsTask().GetAwaiter().GetResult();
        AppLog.Info("Factory reset: the licence activation on this PC was cleared.");
    }
}

/// <summary>
/// The shell of a blocking dialog over the Admin page — a title, an optional subtitle, the tone of
/// the icon, an optional close button, and a message that completes when someone answers.
/// </summary>
public abstract partial class SystemDialog : ObservableObject
{
    /// <summary>The dialog's title line.</summary>
    public abstract string Title { get; }

    /// <summary>The line under the title, when there is one; null for none.</summary>
    public virtual string? Subtitle => null;

    /// <summary>The icon's name (the icons xaml); the shell draws it in the tone's fill.</summary>
    public virtual string Icon => "info";

    /// <summary>The icon's circle tone — "brand", "success", "warning" or "danger".</summary>
    public virtual string Tone => "brand";

    /// <summary>The card's width, in device-independent pixels.</summary>
    public virtual double Width => 480;

    /// <summary>Set once the dialog has been answered (or dismissed).</summary>
    public abstract bool IsDone { get; }

    /// <summary>Whether the card carries a close button. Default true.</summary>
    public virtual bool CanDismiss => true;

    /// <summary>Closes the dialog without acting; a no-op where <see cref="CanDismiss"/> is off.</summary>
    [RelayCommand] private void Dismiss()
    {
        // Where dismissal is off, the close command does nothing and the dialog waits for a real
        // answer.
        if (CanDismiss)
        {
            Cancel();
        }
    }

    /// <summary>Dismisses the request when it is being closed without an answer, so the waiting
    /// call does not hang on a dialog that will never be answered.</summary>
    public abstract void Cancel();
}
