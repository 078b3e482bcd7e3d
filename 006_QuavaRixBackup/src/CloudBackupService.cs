using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Licensing;

namespace QuavaRix.Backup;

/// <summary>
/// Cloud backup: each upload sends a freshly made local backup ZIP to
/// the server. Auto backup throttles itself. A small shop uploads at
/// most every nine minutes. Once the newest ZIP the client has made or
/// sent reaches 5 MB, it uploads at most once an hour. It skips any
/// upload when nothing has changed. The restore dialog pulls the
/// server's list on demand.
/// </summary>
public sealed class CloudBackupService
{
    /// <summary>
    /// A "large" shop, one whose newest backup ZIP measures at least
    /// 5 MB, uploads at most once an hour.
    /// </summary>
    public const long LargeShopZipBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Minimum spacing between automatic uploads for a shop under 5 MB.
    /// </summary>
    public static readonly TimeSpan MinUploadGap = TimeSpan.FromMinutes(9);

    /// <summary>How often a large shop's data is copied online at most.</summary>
    public static readonly TimeSpan LargeShopUploadGap = TimeSpan.FromHours(1);

    private readonly AgroDatabase _database;
    private readonly LicenceApiClient _api;
    private readonly ILicenceStore _licence;
    private readonly ILocalBackups _local;
    private readonly IBackupRestore _restore;
    private readonly IBackupStatusStore _status;
    private readonly BackupLogs _logs;
    private readonly IClock _clock;
    private readonly TimeProvider _time;

    private DateTimeOffset? _lastUploadAt;
    private string? _lastUploadFingerprint;
    private long? _lastUploadBytes;
    private long? _lastMadeBytes;

    /// <summary>The gap required before the next automatic upload, given the shop's size.</summary>
    public static TimeSpan UploadGapFor(long? zipBytes) => zipBytes is >= LargeShopZipBytes
        ? LargeShopUploadGap
        : MinUploadGap;

    /// <summary>The newest ZIP the client has made or sent — the size that decides how a shop uploads.</summary>
    public long? LastZipBytes => _lastUploadBytes ?? _lastMadeBytes;
    /// <summary>
    /// A semaphore is used rather than lock because the guarded section awaits.
    /// </summary>
    private readonly SemaphoreSlim _autoGate = new(1, 1);

    // A failed upload waits out its own retry delay instead of the
    // normal upload gap.
    private int _failedAttempts;
    private DateTimeOffset? _retryAt;

    /// <summary>The first wait after a failed upload, and the largest one —
    /// each further failure doubles the wait, up to the largest.</summary>
    public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromHours(2);

    public CloudBackupService(
        AgroDatabase database,
        LicenceApiClient api,
        ILicenceStore licence,
        ILocalBackups local,
        IBackupRestore restore,
        IBackupStatusStore status,
        IClock clock,
        TimeProvider? time = null)
    {
        _database = database;
        _api = api;
        _licence = licence;
        _local = local;
        _restore = restore;
        _status = status;
        _clock = clock;
        // Tests can inject a TimeProvider. Without one, the system clock is used.
        _time = time ?? TimeProvider.System;
        _logs = new BackupLogs(local.Folders, clock);
    }
    public BackupStatus Status => _status.Load();

    /// <summary>The manual "Backup Now". It is permission-gated; background
    /// uploads skip that check.</summary>
    public Task<string?> UploadNowAsync(
        UserAccount actor,
        Permissions permissions,
        CancellationToken ct = default)
    {
        // A denial returns the reason as the error string and never touches the backoff state.
        if (!permissions.Can(actor, AppAction.UploadCloudBackup))
            return Task.FromResult<string?>(Permissions.DenialReason(AppAction.UploadCloudBackup));

        return UploadAsync(ct);
    }

    public async Task<string?> UploadAsync(CancellationToken ct = default)
    {
        var (error, _) = await UploadCoreAsync(ct).ConfigureAwait(false);
        return error;
    }

    /// <summary>When an upload failure means the next attempt was
    /// scheduled — the renderer reads it to say "trying again at …".</summary>
    public DateTimeOffset? NextRetryAt => _retryAt;

    /// <summary>How long a failure waits: ten minutes, then doubling to
    /// two hours and no further.</summary>
    public static TimeSpan RetryDelay(int failures)
    {
        var delay = FirstRetryDelay;
        // Doubling by addition stops once the delay reaches the cap, so a large failure count
        // never overflows. Failures of 0 or 1 both give ten minutes. Worked values: 1 → 10 min, 2
        // → 20, 3 → 40, 4 → 80, 5 and above → 120.
        for (var i = 1; i < failures && delay < MaxRetryDelay; i++)
            delay += delay;
        // The last doubling can overshoot the cap (80 doubles to 160 minutes), so the result is
        // clamped to two hours here.
        return delay < MaxRetryDelay ? delay : MaxRetryDelay;
    }

    /// <summary>
    /// An upload's error, if any, and whether trying again could help.
    /// </summary>
    private async Task<(string? Error, bool Retryable)> UploadCoreAsync(CancellationToken ct)
    {
        _logs.Backup("Upload started");

        var stored = await _licence.LoadAsync(ct).ConfigureAwait(false);
        var token = stored.Token;

        if (string.IsNullOrEmpty(token))
            return (Fail("Not activated — no token stored."), false);

        _logs.Backup("Token found (activated).");
        _logs.Backup("Creating local backup...");

        var file = _local.CreateBackup();
        // A failed local backup is treated as retryable, because a later attempt may succeed once
        // the disk or file lock clears.
        if (file == null)
            return (Fail("Local backup creation failed."), true);

        if (!File.Exists(file))
        {
            _logs.Backup("FAIL: Backup file missing after creation. (path=" + file + ")");
            Save(_status.Load().Failed("Backup file missing after creation.", _clock.LocalNow));
            return ("Backup file missing after creation.", true);
        }

        var zipBytes = new FileInfo(file).Length;
        // The size is recorded even if the upload then fails. A shop that has never uploaded still
        // moves to the hourly gap once its ZIP reaches 5 MB.
        _lastMadeBytes = zipBytes;
        _logs.Backup($"Backup created: {file} ({DartText.ToStringAsFixed(zipBytes / 1024.0, 1)}KB)");
        _logs.Backup("Uploading to server...");

        ApiResult<BackupUploadReceipt> result;
        // The file is opened for reading with shared read access, so other readers of the backup
        // are not blocked during the upload.
        await using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            result = await _api.UploadBackupAsync(token, stream, Path.GetFileName(file), ct).ConfigureAwait(false);

        if (!result.IsOk)
        {
            // why: an expired backup subscription is a state, not a
            // failure — retrying the same upload cannot succeed.
            var retryable = !result.Error.IsBackupSubscriptionExpired
                && (result.Error.IsTransport
                    || result.Error.StatusCode is null
                    || result.Error.StatusCode.Value >= 500
                    || result.Error.StatusCode.Value is 408 or 429);
            return (Fail(CloudBackupMessages.ForUpload(result.Error)), retryable);
        }

        // Once an upload succeeds, its size takes precedence over later locally made ZIPs when
        // choosing the gap.
        _lastUploadBytes = zipBytes;
        Save(_status.Load().Succeeded(_clock.LocalNow));
        _logs.Backup("SUCCESS — uploaded to server");
        // Old local backups are pruned only after a successful upload, so the ZIP that failed to
        // upload is never deleted by this path.
        _local.Prune(5);
        // Success resets the backoff for manual uploads as well as automatic ones. The next
        // failure starts again at ten minutes.
        _failedAttempts = 0;
        _retryAt = null;
        return (null, false);
    }

    /// <summary>The restore dialog: the server's own list of the
    /// shop's backups.</summary>
    public async Task<(IReadOnlyList<BackupEntry> Backups, string? Error)> ListAsync(
        CancellationToken ct = default)
    {
        var stored = await _licence.LoadAsync(ct).ConfigureAwait(false);
        // A missing token is passed through unchanged, and the server's error text then becomes
        // the dialog's message.
        var result = await _api.ListBackupsAsync(stored.Token, ct).ConfigureAwait(false);
        return result.IsOk
            ? (result.Value, null)
            : (Array.Empty<BackupEntry>(), result.Error.Message);
    }

    public async Task<string?> DownloadAndRestoreAsync(
        UserAccount actor,
        Permissions permissions,
        long backupId,
        CancellationToken ct = default)
    {
        // Restoring REPLACES all data — the one recovery that is
        // itself destructive.
        if (!permissions.Can(actor, AppAction.RestoreBackup))
            return Permissions.DenialReason(AppAction.RestoreBackup);

        // The temp name is based on the backup id, so restoring the same id again overwrites the
        // earlier temp file.
        var temp = Path.Combine(_local.Folders.TempFolder, $"restore_{backupId}.zip");
        try
        {
            var token = (await _licence.LoadAsync(ct).ConfigureAwait(false)).Token;

            // The download stream is disposed before Restore reads the file, so the ZIP is
            // complete and no longer held open.
            await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var download = await _api.DownloadBackupAsync(token, backupId, stream, ct).ConfigureAwait(false);
                if (!download.IsOk)
                {
                    // A status code means the server answered. Without one, the request never got
                    // a reply and the network message is shown.
                    if (download.Error.StatusCode is { } status)
                    {
                        _logs.Backup($"Download restore FAIL {status}: Download failed ({status})");
                        return CloudBackupMessages.ForDownload(status);
                    }

                    _logs.Backup("Download restore EXCEPTION: " + download.Error.Message);
                    return CloudBackupMessages.DownloadUnreachable(download.Error.Message);
                }
            }

            return _restore.Restore(temp);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logs.Backup($"Download restore EXCEPTION: {e.Message}\n{e.StackTrace}");
            return CloudBackupMessages.DownloadUnreachable(e.Message);
        }
        finally
        {
            // The temp ZIP is deleted on every path, including denial-free failures and
            // exceptions. A failed delete is ignored so that it cannot mask the restore result.
            try { File.Delete(temp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Automatic upload after a change. Only one runs at a time.
    /// </summary>
    public async Task<bool> AutoBackupIfNeededAsync(bool force = false, CancellationToken ct = default)
    {
        // Only one automatic run at a time may read and update the upload time, fingerprint and
        // retry fields. A second caller waits here and is not dropped.
        await _autoGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _logs.Backup("=== Auto backup triggered ===");

            try
            {
                var stored = await _licence.LoadAsync(ct).ConfigureAwait(false);
                if (!stored.IsActivated)
                {
                    _logs.Backup("Skipped — app not activated");
                    Save(_status.Load().Failed("App not activated", _clock.LocalNow));
                    return false;
                }

                string? fingerprint = null;
                if (!force)
                {
                    // The fingerprint is taken before the upload, so a change made while the
                    // upload runs counts as new the next time.
                    fingerprint = ChangeFingerprint.Compute(_database);

                    // why: a failed upload is retried at its own time
                    // even when nothing changed since. Otherwise the
                    // unchanged fingerprint would skip it forever.
                    var awaitingRetry = _time.GetUtcNow();
                    // While a retry is pending and its time hasn't come, every automatic trigger
                    // is skipped, even when the data has changed since the failure.
                    if (_retryAt is { } retryAt && awaitingRetry < retryAt)
                    {
                        _logs.Backup($"Skipped — the last upload failed; trying again in {Math.Max(1, (int)Math.Ceiling((retryAt - awaitingRetry).TotalMinutes))} min");
                        return false;
                    }
                    // A pending retry whose time has passed bypasses both the upload gap and the
                    // unchanged-fingerprint check, so the upload always goes ahead.
                    if (_retryAt != null)
                        _logs.Backup($"Retrying the failed upload (try {_failedAttempts + 1})");
                    else
                    {
                        var now = _time.GetUtcNow();
                        // The gap depends on the newest ZIP size. A shop whose last ZIP was 5 MB
                        // or more waits an hour, and a smaller or unmeasured one waits nine
                        // minutes. Before the first upload, _lastUploadAt is null and nothing is
                        // skipped for timing.
                        if (_lastUploadAt != null && now - _lastUploadAt.Value < UploadGapFor(LastZipBytes))
                        {
                            _logs.Backup($"Skipped — last upload {(int)(now - _lastUploadAt.Value).TotalMinutes} min ago");
                            return false;
                        }

                        if (_lastUploadFingerprint == fingerprint)
                        {
                            _logs.Backup("Skipped — no changes since last upload");
                            // Moving the upload time forward means the next fingerprint check
                            // waits out another full gap. That keeps an idle shop from computing
                            // the fingerprint on every trigger.
                            _lastUploadAt = now;
                            return false;
                        }
                    }
                }

                var (error, retryable) = await UploadCoreAsync(ct).ConfigureAwait(false);
                if (error != null)
                {
                    _logs.Backup("Auto backup FAILED: " + error);
                    if (retryable)
                    {
                        _failedAttempts++;
                        var delay = RetryDelay(_failedAttempts);
                        // The retry time uses the injected TimeProvider in UTC, which lets tests
                        // move time forward. The status shown to the user uses the local clock
                        // instead.
                        _retryAt = _time.GetUtcNow() + delay;
                        Save(_status.Load() with { NextRetryAt = _clock.LocalNow.Add(delay) });
                        _logs.Backup($"Will try again by itself in {(int)delay.TotalMinutes} min");
                    }
                    else
                    {
                        // Not retryable: the retry is cleared and this
                        // change is remembered as handled, so the same
                        // change is not tried again.
                        _failedAttempts = 0;
                        _retryAt = null;
                        // With force, no fingerprint was computed, so the stored one is kept and
                        // not replaced with null.
                        _lastUploadFingerprint = fingerprint ?? _lastUploadFingerprint;
                    }
                    return false;
                }

                // A forced upload keeps the old fingerprint. The next unforced trigger then
                // compares against the last unforced state and may upload once more.
                _lastUploadFingerprint = fingerprint ?? _lastUploadFingerprint;
                _lastUploadAt = _time.GetUtcNow();
                _logs.Backup("Auto backup SUCCESS");
                return true;
            }
            catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException)
            {
                // why: the cloud is NEVER allowed to break the
                // offline-first product — a slow/unreachable server can
                // never stop a shop from running. Schedule the next
                // retry and log it.
                _logs.Backup("Auto backup EXCEPTION: " + e.Message + "\n" + e.StackTrace);

                // An unexpected exception counts toward the same backoff as a retryable upload
                // error, so repeated crashes also space out up to two hours.
                _failedAttempts++;
                var delay = RetryDelay(_failedAttempts);
                _retryAt = _time.GetUtcNow() + delay;
                Save(_status.Load().Failed(e.Message, _clock.LocalNow)
                    with
                    { NextRetryAt = _clock.LocalNow.Add(delay) });
                return false;
            }
        }
        finally
        {
            _autoGate.Release();
        }
    }

    private string Fail(string message)
    {
        _logs.Backup("FAIL: " + message);
        Save(_status.Load().Failed(message, _clock.LocalNow));
        return message;
    }

    private void Save(BackupStatus status) => _status.Save(status);
}

/// <summary>The client's wording for backup messages.</summary>
public static class CloudBackupMessages
{
    public const string Uploaded = "Backup uploaded to server successfully!";

    public static string ForUpload(ApiError error) => LegacyMessages.ForBackupUpload(error);

    public static string ForDownload(int status) => status is 401 or 403
        ? "The licence could not be verified — the backup could not be downloaded. Check the licence in Settings."
        : $"No backup returned by the server ({status}): Download failed ({status})";

    /// <remarks>
    /// Used when the download request failed with an error. The message
    /// includes the error's own text.
    /// </remarks>
    public static string DownloadUnreachable(string error) =>
        $"The backup could not be downloaded — check your internet karein.\n{error}";

    public const string CloudRestored = "Cloud restore complete!";

    public static string ConfirmCloudRestore(BackupEntry backup) =>
        $"Restore \"{backup.Filename}\"?\nAll current data will be replaced."
        + (backup.ThisDevice
            ? string.Empty
            : $"\n\nDhyan dein: yeh backup kisi doosre device se hai. Is machine ka mojooda data is se replace ho jayega.");

    public const string LocalRestoredFromFile = "Restored successfully!";

    public const string LocalRestoredFromList = "Restored!";

    public const string ReplaceWarning = "This will REPLACE all current data. This cannot be undone. Continue?";

    public const string NoLocalBackups = "No local backups yet. Create your first backup now!";

    public static string ConfirmLocalRestore(string fileName) =>
        $"Restore from {fileName}?\nAll current data will be replaced.";

    public static string LocalCreated(string? path, string folder) => path == null
        ? $"Failed to create backup.\nFolder: {folder}"
        : $"Backup created!\n{path}";

    public static string CouldNotLoadCloudBackups(string error) => $"Could not load cloud backups: {error}";
}
