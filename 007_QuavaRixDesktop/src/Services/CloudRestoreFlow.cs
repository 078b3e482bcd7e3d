using System.IO;
using System.Net.Http;
using System.Text.Json;
using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Data.Mirror;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Startup;
using QuavaRix.Migration.CloudRestore;
using QuavaRix.Migration.ServerBackup;
using QuavaRix.Licensing;
using QuavaRix.Sync;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Restore from the cloud: a PC without the shop's data pulls the shop's copy from QuavaRix Cloud
/// and makes it its own.
/// <list type="bullet">
/// <item>offer — not on a till, no local data, not declined, the cloud copy matches this edition;</item>
/// <item>pull — request, wait for the build, download (or reuse a finished download), verify;</item>
/// <item>finish — note the restore in the cloud, stage the copy with this PC's identity, set the
/// admin password, then swap it in with sync stopped, keeping a safety copy.</item>
/// </list>
/// A journal in the data folder lets an interrupted restore resume with the same build.
/// </summary>
public sealed class CloudRestoreFlow
{
    private static readonly JsonSerializerOptions JournalJson = new() { WriteIndented = true };
    private readonly AppEnvironment _environment;
    private readonly AppDatabase _data;
    private readonly ILicenceStore _licences;
    private readonly IMachineIdentity _machine;
    private readonly IDeviceCredentialStore _credentials;
    private readonly Func<SyncOptions, HttpClient> _http;
    private readonly IClock _clock;
    private readonly CloudSync? _sync;
    private readonly Counters.CounterDeviceStore? _devices;

    private readonly SyncOptions _options = new();

    private CloudRestoreClient? _client;

    public CloudRestoreFlow(AppEnvironment environment, AppDatabase data, ILicenceStore licences, IMachineIdentity machine, IDeviceCredentialStore credentials, Func<SyncOptions, HttpClient> http, IClock clock, CloudSync? sync = null, Counters.CounterDeviceStore? devices = null)
    {
        _environment = environment;
        _data = data;
        _licences = licences;
        _machine = machine;
        _credentials = credentials;
        _http = http;
        _clock = clock;
        _sync = sync;
        _devices = devices;
    }

    /// <summary>How long the Start-screen check may block before it gives up for this launch.</summary>
    public TimeSpan OfferTimeout { get; init; } = TimeSpan.FromSeconds(8);

    private CloudRestoreAdopter Adopter => new(_environment.Legacy, _clock, Company.Version, _environment.Lineage);

    /// <summary>
    /// Raised when a restore from the cloud is asked for from the settings screens; the host
    /// starts the restore.
    /// </summary>
    public event EventHandler? RestoreRequested;

    /// <summary>
    /// Asks the host to start a restore from the cloud. Nothing here changes.
    /// </summary>
    public void RequestFromSettings() => RestoreRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Raised after a restore from the cloud has been adopted into this database.
    /// </summary>
    public event EventHandler? Restored;

    /// <summary>
    /// The Start screen's check: "your shop's data is already in QuavaRix Cloud — restore it here?"
    /// Null when there is nothing to offer — a till, this PC already has data, the offer was
    /// declined, the cloud copy does not match this edition, or the check failed. A journaled,
    /// finished restore is offered again. Bounded by <see cref="OfferTimeout"/> — a dead network
    /// never stalls the Start screen.
    /// </summary>
    public async Task<RestoreOffer?> CheckOfferAsync(CancellationToken ct = default)
    {
        try
        {
            // Tills are ruled out before any cloud call, so a till never enrols and never reaches
            // the network here.
            if (!_data.IsOpen || _data.IsTill || _devices?.Load().Role == Counters.CounterRole.Till)
                return null;   // A till holds no shop data of its own.

            var journal = ReadJournal();
            // A restore that already finished here is offered again even though the PC now has
            // data, so an interrupted swap can be finished; the shop name falls back to "your
            // shop" when the journal holds none.
            if (journal?.Completion is not null)
                return new RestoreOffer(journal.ShopName ?? "your shop", journal.Manifest.Rows,
                    journal.Manifest.Tables.Count, default, true);

            // Only checked after the journal, so a finished restore still gets offered on a PC
            // that has data or where the offer was declined.
            if (HasShopData() || Declined())
                return null;

            // The timeout covers both enrolling and the availability check; the caller's token
            // still cancels earlier.
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bounded.CancelAfter(OfferTimeout);

            await EnsureEnrolledAsync(bounded.Token).ConfigureAwait(false);
            var availability = await Client.CheckAsync(bounded.Token).ConfigureAwait(false);
            // A copy with zero rows, or one whose data version is not this edition's baseline, is
            // never offered.
            if (!availability.Available || availability.Rows == 0 || availability.UserVersion != LegacyLineages.BaselineVersion(_environment.Lineage))
            {
                AppLog.Info($"Restore from the cloud: not offered ({availability.ErrorCode ?? availability.MirrorStatus}, data version {availability.UserVersion}).");
                return null;
            }
            return new RestoreOffer(availability.ShopName, availability.Rows, availability.Tables, availability.LastChangeAt, false);
        }
        catch (Exception e) when (e is CloudRestoreException or OperationCanceledException or HttpRequestException
            or IOException or InvalidOperationException or JsonException or KeyNotFoundException or SqliteException)
        {
            // The Start screen never breaks: an offline shop just starts empty.
            AppLog.Info($"Restore from the cloud: no offer ({e.GetType().Name}: {e.Message}).");
            // Only the listed exception types are swallowed; any other type still reaches the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// Whether the cloud copy of this shop's data comes from another PC. Unknown when it could not
    /// be checked, and on a till.
    /// </summary>
    public async Task<CloudCopyCheck> CheckCloudCopyAsync(CancellationToken ct = default)
    {
        try
        {
            // Same till rule as the offer check, but the answer is Unknown rather than a refusal.
            if (!_data.IsOpen || _data.IsTill || _devices?.Load().Role == Counters.CounterRole.Till)
                return CloudCopyCheck.Unknown;

            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bounded.CancelAfter(OfferTimeout);
            await EnsureEnrolledAsync(bounded.Token).ConfigureAwait(false);
            var availability = await Client.CheckAsync(LegacyLineages.BaselineVersion(_environment.Lineage), bounded.Token).ConfigureAwait(false);
            // Anything other than another PC's copy counts as Allowed, including an empty or
            // missing cloud copy.
            if (!availability.CloudCopyIsAnotherPcs)
                return CloudCopyCheck.Allowed;

            AppLog.Warn($"Cloud Sync: QuavaRix Cloud holds this shop's data from another PC ({availability.SnapshotRefusalReason ?? "no guard: followed elsewhere"}, {availability.Rows} rows); not switched on.");
            return new CloudCopyCheck(CloudCopyVerdict.AnotherPcs, availability.ShopName, availability.Rows,
                availability.LastChangeAt, availability.SnapshotRefusalReason);
        }
        catch (Exception e) when (e is CloudRestoreException or OperationCanceledException or HttpRequestException
            or IOException or InvalidOperationException or JsonException or KeyNotFoundException or SqliteException)
        {
            AppLog.Info($"Cloud Sync: the cloud copy could not be checked ({e.GetType().Name}: {e.Message}).");
            return CloudCopyCheck.Unknown;
        }
    }

    /// <summary>The friend said "Not now": remember it locally so the Start screen stops asking.</summary>
    public void Decline()
    {
        if (!_data.IsOpen)
            return;
        // An upsert, so declining twice only moves the stored time; Declined checks only that the
        // key exists, never its value.
        _data.Database.Write(s => s.Execute(
            "INSERT INTO v2_sync_state (key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            new
            {
                key = "restore.offer_declined_at",
                value = LegacyDates.ToIso(_clock.LocalNow)
            }));
    }

    /// <summary>Whether this PC already has any of this shop's data (built-in tables count as none).</summary>
    public bool HasShopData()
    {
        return _data.Database.Read(db =>
        {
            // Built-in tables are filled on a fresh install, so rows in them alone do not mean the
            // shop has data.
            var builtin = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "users", "categories", "settings", "roles", "role_permissions", "audit_log"
            };
            // On SQLite the table list comes from MirrorRows; on Postgres it comes from every
            // table except the v2_ internal ones.
            var allTables = db.Engine != DbEngineKind.PostgreSql
                ? MirrorRows.Tables(db.Connection, db.Transaction).Keys
                : (IEnumerable<string>)db.Tables().Where(t => !t.StartsWith("v2_", StringComparison.Ordinal));

            foreach (var table in allTables.Where(t => !builtin.Contains(t)))
            {
                // Table names are quoted, because they come from the database and go straight into
                // the SQL text.
                if (db.Scalar("SELECT 1 FROM " + TableDigest.Quote(table) + " LIMIT 1") is not null)
                    return true;
            }

            // One user is what a fresh install has, so only a second user counts as shop data; a
            // missing count reads as zero.
            return (long)(db.Scalar("SELECT COUNT(*) FROM users") ?? 0L) > 1;
        });
    }

    /// <summary>
    /// Request the snapshot, wait for it to be built, and reconcile with any earlier restore this
    /// PC was already pulling: a finished one flows on, an unfinished one resumes with the same
    /// build while the server still has it ready.
    /// </summary>
    public async Task<RestoreManifest> PrepareAsync(IProgress<RestoreProgress>? progress, CancellationToken ct)
    {
        var journal = ReadJournal();
        if (journal is not null)
        {
            // Returning the journaled manifest lets the later steps run again without contacting
            // the cloud.
            if (journal.Completion is not null)
                return journal.Manifest;   // Finished here before; FinishAsync skips the completion call, downloading is a no-op.

            // Resume a build that stays ready for at least ten more minutes, otherwise ask again
            // for a fresh build.
            try
            {
                // A transient failure is not caught and leaves here, so a network blip ends the
                // attempt instead of throwing away a build that might still be resumable.
                var status = await Client.GetAsync(journal.Manifest.RestoreId, ct).ConfigureAwait(false);
                // The ready build must still have more than ten minutes left, so it does not
                // expire partway through the download.
                if (status.IsReady && status.Status == "ready" && status.ExpiresAt is { } expires && expires > _clock.Now.AddMinutes(10))
                    return status;
            }
            catch (CloudRestoreException e) when (!e.Transient)
            {
                AppLog.Info($"Restore from the cloud: the earlier restore cannot be resumed ({e.Code}); asking for a new one.");
            }
        }

        await EnsureEnrolledAsync(ct).ConfigureAwait(false);
        var requested = await Client.RequestAsync(ct).ConfigureAwait(false);
        var manifest = await Client.WaitUntilBuiltAsync(requested, progress, ct).ConfigureAwait(false);

        // Checked again after the build, because the copy that gets built may not match what the
        // offer check saw.
        if (manifest.UserVersion != LegacyLineages.BaselineVersion(_environment.Lineage))
            throw new CloudRestoreException("restore.lineage_mismatch",
                _environment.Lineage == LegacyLineage.MultiCounter
                    ? "This shop's data in QuavaRix Cloud is from QuavaRix (one counter), not QuavaRix Multi-Counter. Install the QuavaRix edition the shop uses."
                    : "This shop's data in QuavaRix Cloud is from QuavaRix Multi-Counter. Install QuavaRix Multi-Counter on this PC to restore it.");

        // A different build of the same shop left an unfinished folder: the newer one wins.
        var old = ReadJournal();
        // Only an unfinished folder from a different build is removed; a finished restore's folder
        // is kept.
        if (old is not null && old.Manifest.RestoreId != manifest.RestoreId && old.Completion is null)
            TryDeleteFolder(Adopter.WorkFolder(old.Manifest.RestoreId));

        // The completion is reset to null on purpose, because this is a new build that has not
        // been noted in the cloud yet.
        WriteJournal(new RestoreJournal(manifest, null, _sync?.Snapshot?.TenantName ?? _credentials.Load()?.TenantName));
        return manifest;
    }

    /// <summary>
    /// Download the parts, or reuse the database of a restore that already finished here.
    /// </summary>
    public Task<RestoreDownload> DownloadAsync(RestoreManifest manifest, IProgress<RestoreProgress>? progress, CancellationToken ct)
    {
        var folder = Adopter.WorkFolder(manifest.RestoreId);
        var databasePath = Path.Combine(folder, "restore.db");
        var journal = ReadJournal();
        // Reused only when the journal shows this same restore finished and its database file is
        // still on disk; otherwise the parts are downloaded again.
        if (journal?.Completion is not null && journal.Manifest.RestoreId == manifest.RestoreId && File.Exists(databasePath))
            return Task.FromResult(new RestoreDownload(databasePath, manifest.FileSha256, manifest.DatabaseSha256, 0, manifest.Parts.Count));

        return Client.DownloadAsync(manifest, folder, progress, ct);
    }

    public RestoreCheck Check(RestoreManifest manifest, RestoreDownload download)
        => RestoredDatabaseCheck.Verify(download.DatabasePath, manifest, _environment.Lineage);

    /// <summary>
    /// Note the restore in the cloud, stage the downloaded database with this PC's identity, set
    /// the admin password, and swap the new database in with sync stopped (the adopter keeps a
    /// safety copy of what is here now).
    /// </summary>
    public async Task<RestoreSummary> FinishAsync(RestoreManifest manifest, RestoreDownload download, RestoreCheck check, string password, IProgress<RestoreStep>? step, CancellationToken ct)
    {
        var journal = ReadJournal();
        var completion = journal?.Completion;
        // Noting the restore in the cloud happens at most once per build, so a retry after an
        // interrupted swap does not repeat it.
        if (completion is null || journal!.Manifest.RestoreId != manifest.RestoreId)
            completion = await Client.CompleteAsync(manifest, ct).ConfigureAwait(false);
        // The journal records the completion before anything local changes, so a crash after this
        // point resumes without calling the cloud again.
        WriteJournal(new RestoreJournal(manifest, completion, journal?.ShopName));

        step?.Report(RestoreStep.SafetyCopy);
        var adopter = Adopter;
        var live = _data.Database;
        // The engine decides both how staging works and how the swap is done below.
        var onServer = live.Engine == DbEngineKind.PostgreSql;

        // On the server the live database's carried rows go along with the staged copy.
        var staged = onServer
            ? adopter.Stage(download.DatabasePath, manifest, completion, InstallIdentity.Read(live),
                RestoredSync.Enrolment(live), carriedRows: CloudRestoreAdopter.ReadCarried(live))
            : adopter.Stage(download.DatabasePath, manifest, completion, InstallIdentity.Read(live.Path),
                RestoredSync.Enrolment(live), currentDatabase: live.Path);
        // The admin password is set on the staged copy, so it is already in place when the swap
        // happens.
        var admin = adopter.SetAdminPassword(staged, password);

        step?.Report(RestoreStep.Switch);
        // Sync is stopped only after staging, so the longer preparation steps do not pause sync.
        if (_sync is not null)
            await _sync.StopAsync().ConfigureAwait(false);

        AdoptionResult result;
        try
        {
            if (onServer)
            {
                var folders = BackupFolders.UnderDocuments(_environment.Legacy.Documents);
                var replacer = new PgShopReplacer(live, _clock, Company.Version) { NameFor = ServerDatabaseNames };
                var backups = new PgBackupService(live, folders, _clock, PgTools.Find(LocalServerConfig.Read(LocalServerPaths.ForMachine())), Company.Version);
                result = adopter.AdoptIntoPostgres(staged, live, replacer, backups);
            }
            else
            {
                result = adopter.Adopt(staged, live);
            }
        }
        finally
        {
            // If the adoption throws, the exception still propagates; the journal and work folder
            // stay, so the restore can be resumed.
            _sync?.Start();    // Re-arm sync whether or not the swap went through.
        }

        // The journal is removed only after a successful adoption, which ends any further offers
        // to resume.
        File.Delete(JournalPath);
        TryDeleteFolder(adopter.WorkFolder(manifest.RestoreId));

        AppLog.Info($"Restore from the cloud: {manifest.RestoreId} adopted ({check.Rows} rows); safety copy {result.SafetyCopy}, {result.SafetyZip}.");
        Restored?.Invoke(this, EventArgs.Empty);

        return new RestoreSummary(check.Rows, check.Tables, check.Figures, admin, result.SafetyCopy, result.SafetyZip);
    }

    /// <summary>
    /// Created lazily and then reused for the life of this flow.
    /// </summary>
    private CloudRestoreClient Client => _client ??= new CloudRestoreClient(new SyncApiClient(_http(_options), _options), _credentials);

    /// <summary>Set by the host to the generator's publish naming; null adopts with the pg_name default.</summary>
    public Func<string, string>? ServerDatabaseNames { get; init; }

    /// <summary>
    /// Restore is reachable before this PC is enrolled with cloud sync: it enrols with the
    /// activation on file first.
    /// </summary>
    private async Task EnsureEnrolledAsync(CancellationToken ct)
    {
        // A device id counts only if the credentials on file belong to that same device; a
        // mismatch or a missing table leads to enrolling again.
        var deviceId = _data.Database.Read(db => db.TableExists("v2_sync_state")
            ? db.Scalar("SELECT value FROM v2_sync_state WHERE key = 'sync.device_id'") as string
            : null);
        var held = _credentials.Load();
        if (held is not null && deviceId is not null && string.Equals(held.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            return;

        // With no activation on file, the restore cannot go ahead, and the user is told to
        // activate this PC first.
        var activation = CloudSync.ActivationFrom(await _licences.LoadAsync(ct).ConfigureAwait(false), _machine)
            ?? throw new CloudRestoreException("restore.not_activated", "Activate this PC with the shop's licence key first.");
        var result = await new DeviceEnrolment(_data.Database, new SyncApiClient(_http(_options), _options), _credentials).EnrolAsync(activation, ct).ConfigureAwait(false);
        if (!result.IsEnrolled)
            throw new CloudRestoreException(result.Code, result.Message, result.IsTransient);
    }

    private bool Declined()
    {
        return _data.Database.Read(db => db.TableExists("v2_sync_state")
            && db.Scalar("SELECT 1 FROM v2_sync_state WHERE key = @key", new { key = "restore.offer_declined_at" }) is not null);
    }

    private RestoreJournal? ReadJournal()
    {
        try
        {
            // An unreadable or corrupt journal is treated as no journal at all, which means a new
            // build gets requested.
            return File.Exists(JournalPath) ? RestoreJournal.Read(File.ReadAllText(JournalPath)) : null;
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            AppLog.Warn($"Restore from the cloud: the journal could not be read ({e.Message}).");
            return null;
        }
    }

    private void WriteJournal(RestoreJournal journal)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
        var temporary = JournalPath + ".tmp";
        // Written to a temporary file and then moved over the journal, so a crash in the middle
        // never leaves a half-written journal behind.
        File.WriteAllText(temporary, journal.Write());
        File.Move(temporary, JournalPath, overwrite: true);
    }

    private string JournalPath => Path.Combine(_environment.Legacy.DataFolder, "cloud-restore", "journal.json");

    private static void TryDeleteFolder(string folder)
    {
        try
        {
            // Failing to delete a leftover folder never stops the restore.
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record RestoreJournal(RestoreManifest Manifest, RestoreCompletion? Completion, string? ShopName)
    {
        public string Write() => JsonSerializer.Serialize(new JournalFile(Manifest, Completion, ShopName), JournalJson);

        public static RestoreJournal Read(string json)
        {
            // The literal JSON null gives an empty journal, which is turned into a JsonException
            // so ReadJournal treats it as unreadable.
            var file = JsonSerializer.Deserialize<JournalFile>(json, JournalJson) ?? throw new JsonException("empty journal");
            return new RestoreJournal(file.Manifest, file.Completion, file.ShopName);
        }
    }

    private sealed record JournalFile(RestoreManifest Manifest, RestoreCompletion? Completion, string? ShopName);
}
