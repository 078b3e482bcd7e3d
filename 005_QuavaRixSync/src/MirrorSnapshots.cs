using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Mirror;

namespace QuavaRix.Sync;

/// <summary>
/// Moves a shop's data into its Cloud mirror in one pass, and keeps the mirror honest through one.
/// </summary>
/// <remarks>
/// The incremental mirror only carries rows changed FROM NOW ON. It has no way to bring what the
/// shop already had, and this does. The PC writes every live mirrored row into one gzipped file at
/// a known point (<c>last_seq</c>), sends it up in chunks and commits it. The Cloud rebuilds the
/// mirror from it while the incremental data sent after that point waits its turn.
/// <para>
/// A file that has been uploaded is kept, with the count of chunks sent, until the Cloud says the
/// mirror is live. Only then, or when this PC turns sync off, is it deleted. After a restart the PC
/// first asks the Cloud how far the upload got and carries on from there, so closing the program is
/// always safe.
/// </para>
/// </remarks>
public sealed class MirrorSnapshots
{
    private readonly AgroDatabase _db;
    private readonly SyncApiClient _api;
    private readonly IDeviceCredentialStore _store;
    private readonly SyncOptions _options;
    private readonly Backoff _backoff;

    /// <summary>The snapshot id this PC has already seen a status for in the life of this process.</summary>
    private string? _known;

    public MirrorSnapshots(AgroDatabase db, SyncApiClient api, IDeviceCredentialStore store,
        SyncOptions options, Backoff? backoff = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _backoff = backoff ?? Backoff.From(options);
    }

    /// <summary>
    /// Where the snapshot files are staged. A SQLite shop keeps them beside its database; a
    /// PostgreSQL shop has no file of its own and needs <see cref="SyncOptions.SnapshotFolder"/> to
    /// say where they go.
    /// </summary>
    public string Folder
    {
        get
        {
            // A configured folder wins over the folder beside the database file, even for SQLite.
            if (_options.SnapshotFolder is { } configured) return configured;
            if (_db.Target is not SqliteFileTarget)
                throw new InvalidOperationException(
                    "On PostgreSQL the snapshot files need a folder of the shop's own (SyncOptions.SnapshotFolder): the database has no file to sit beside.");
            // The SQLite case keeps the files in a sync-snapshots folder beside the database file.
            return Path.Combine(Path.GetDirectoryName(_db.Path)!, "sync-snapshots");
        }
    }

    /// <summary>How much of this shop's snapshot upload there is, for the settings screen.</summary>
    internal static SnapshotProgress? Progress(DbSession s)
    {
        // A committed upload reports its full size as sent, because all bytes are on the cloud and
        // only the import remains.
        if (Load(s) is { } upload)
            return upload.Committed
                ? new SnapshotProgress("importing", upload.Bytes, upload.Bytes)
                : new SnapshotProgress("uploading", upload.BytesSent, upload.Bytes);
        // Until the file has been taken and written, the settings screen still knows a snapshot is
        // waiting, so it can say so instead of going quiet for the length of that first write.
        return SyncState.Get(s, "sync.mirror.snapshot_required") is not null
            ? new SnapshotProgress("waiting", 0, 0)
            : null;
    }

    /// <summary>
    /// Advances at most one upload step. Call it once per sync round, from the push loop's work: it is
    /// a no-op when no snapshot is waiting.
    /// </summary>
    public async Task<SnapshotResult> RunAsync(Action? progressed = null,
        CancellationToken ct = default)
    {
        var (upload, required, until) = await _db.ReadAsync(s =>
            (Load(s), SyncState.Get(s, "sync.mirror.snapshot_required"),
                SyncState.GetTime(s, "sync.mirror.next_attempt_at"))).ConfigureAwait(false);
        // With neither a recorded upload nor a request, there is nothing to do. This is the common
        // case on every round.
        if (upload is null && required is null)
            return new SnapshotResult(SnapshotOutcome.NotNeeded, null, null);

        var now = _db.Clock.Now;
        // A pause stored in the database holds across restarts, so restarting does not skip a
        // backoff.
        if (until is { } earliest && earliest > now)
            return new SnapshotResult(SnapshotOutcome.BackingOff, earliest, null);

        // The credential is checked before any file is taken, so a PC that is not enrolled never
        // writes a snapshot it cannot send.
        var credential = _store.Load();
        if (credential is null)
            return new SnapshotResult(SnapshotOutcome.NeedsEnrolment, null, null);

        // The check compares the device and the file's size on disk. A file that fails it cannot
        // be resumed, so it is discarded before a new one is taken.
        if (upload is not null && !Usable(upload, credential.DeviceId))
        {
            // A file from another enrolment is dropped without being told to the Cloud: the new
            // enrolment holds no snapshot of its own and the Cloud is still asking for one. Its file
            // on disk is swept too, so nothing of the old identity survives.
            // A file that has gone from the disk is dropped the same way, and taken afresh.
            var reason = string.Equals(upload.DeviceId, credential.DeviceId, StringComparison.OrdinalIgnoreCase)
                ? "snapshot_file_lost"
                : "enrolled";
            await SyncState.WriteAsync(_db, s => Discard(s, upload, reason)).ConfigureAwait(false);
            upload = null;
        }

        if (upload is null)
        {
            // Writing the file is slow and synchronous, so it runs off the caller's thread. A null
            // result means the outbox still holds changes or sync is off here.
            upload = await Task.Run(() => Take(credential.DeviceId), ct).ConfigureAwait(false);
            if (upload is null)
                return new SnapshotResult(SnapshotOutcome.WaitingForPush, null, null);
            progressed?.Invoke();
        }

        return await UploadAsync(upload, credential, progressed, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A file can only be offered while this device holds it: a file taken under another enrolment is
    /// never presented under the current one. A file that is no longer on the disk, or whose size no
    /// longer matches what was recorded, cannot be uploaded as it was described, so it is dropped and
    /// taken again.
    /// </summary>
    private static bool Usable(Upload upload, string deviceId) =>
        string.Equals(upload.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) &&
        File.Exists(upload.File) && new FileInfo(upload.File).Length == upload.Bytes;

    /// <summary>
    /// Writes a fresh file inside one write transaction, at the push point it records as
    /// <c>as_of_seq</c>.
    ///
    /// <para>
    /// Every change committed later sits after that point, where the Cloud's ordinary importer applies
    /// it on top. Nothing is taken while the outbox still holds changes or sync is off on this PC.
    /// </para>
    /// </summary>
    internal Upload? Take(string deviceId)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, "snapshot-" + Ids.New(_db.Clock.Now) + ".jsonl.gz");
        Upload? taken = null;
        try
        {
        // The outbox check, the as_of_seq read, the file write and the record are all in one write
        // transaction. That way no change can be committed between the point read and the rows
        // written, and each later change falls after as_of_seq.
        taken = _db.Write(s =>
        {
            // An outbox still waiting to send means the ordinary push has not taken over yet.
            if (Outbox.PendingCount(s) > 0 || SyncState.Get(s, "sync.local_enabled") != "1") return null;
            var asOf = SyncState.GetLong(s, "sync.push.last_seq");
            s.Database.SetCaptureChanges(true);
            SnapshotWriter.Result result;
            // CreateNew makes the take fail rather than overwrite an existing file if the
            // generated name already exists.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                result = SnapshotWriter.Write(s, stream, deviceId, asOf);
                // The file is flushed to disk before its length and hash are recorded, so the
                // recorded size and sha256 describe what is really on disk.
                stream.Flush(flushToDisk: true);
            }
            var info = new FileInfo(path);
            var upload = new Upload(path, info.Length, Sha256Of(path), result.Rows, asOf,
                SchemaInfo.UserVersion(s), deviceId, SyncState.Utc(s.Database.Clock.Now));
            Save(s, upload);
            // Clearing the request, the attempts and the pause in the same transaction ties them
            // to the recorded file. If the transaction fails, the request stays and the file is
            // removed in the finally block.
            SyncState.Delete(s, "sync.mirror.snapshot_required");
            SyncState.Delete(s, "sync.mirror.attempts");
            SyncState.Delete(s, "sync.mirror.next_attempt_at");
            return upload;
        });
        // Only the file just written survives; any other still sitting in the folder is debris
        // (an abandoned take, or one whose deletion failed) and is removed.
        if (taken is not null)
            foreach (var old in Directory.EnumerateFiles(Folder, "snapshot-*.jsonl.gz")
                         .Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase)))
                TryDelete(old);
        return taken;
        }
        finally
        {
            // A file that was written but not recorded is useless (nothing will ever point at it) and
            // must not be left behind; a recorded one is this method's caller's to resume.
            if (taken is null) TryDelete(path);
        }
    }

    private async Task<SnapshotResult> UploadAsync(Upload upload, DeviceCredential credential,
        Action? progressed, CancellationToken ct)
    {
        if (upload.SnapshotId is null)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["bytes"] = upload.Bytes,
                ["device_id"] = upload.DeviceId,
                ["format"] = 1,
                ["as_of_seq"] = upload.AsOfSeq,
                ["user_version"] = upload.UserVersion,
                ["rows"] = upload.Rows,
                ["sha256"] = upload.Sha256,
            });
            var response = await _api.PostAsync("sync/snapshots", body, credential.Token, ct).ConfigureAwait(false);
            if (!response.IsSuccess)
                return await FailedAsync(response, upload, Stage.Create, credential, ct).ConfigureAwait(false);
            var id = Text(response.Body, "snapshot_id");
            // A success reply without an id is handled like a failed create, so it goes through
            // the same backoff path.
            if (string.IsNullOrEmpty(id))
                return await FailedAsync(new ApiResponse
                {
                    Status = 200,
                    Error = new ApiError("network.unexpected_answer", "The cloud did not give the snapshot an id."),
                }, upload, Stage.Create, credential, ct).ConfigureAwait(false);

            upload = upload with
            {
                SnapshotId = id,
                ChunkSize = ChunkSizeOf(response.Body),
                ChunksDone = 0,
                Committed = false,
            };
            await SaveAsync(upload).ConfigureAwait(false);
            // The new id came from this process, so it is trusted without a reconcile.
            _known = id;
        }
        else if (_known != upload.SnapshotId)
        {
            // First contact after a restart: the cloud may already be further along than the file
            // says it is, or hold fewer chunks, so it is asked before anything more is sent.
            var (answer, resumed) = await ReconcileAsync(upload, credential, progressed, ct).ConfigureAwait(false);
            if (answer is not null) return answer;
            upload = resumed!;
        }

        var sent = 0;
        // Each round sends at most SnapshotChunksPerRound chunks, at least 1, and returns
        // Uploading, so one long upload cannot hold up the rest of the sync round. The count of
        // chunks sent is saved after each one, so a restart loses at most the chunk in flight.
        while (upload.ChunksDone < upload.Chunks)
        {
            // The limit is checked before sending, so a file that is already fully sent goes on to
            // commit in the same round.
            if (sent >= Math.Max(1, _options.SnapshotChunksPerRound))
                return new SnapshotResult(SnapshotOutcome.Uploading, null, null);

            var index = upload.ChunksDone;
            // The offset is computed as a long, so a large file does not overflow int. With a 4
            // MiB chunk size, chunk 600 starts at 2,516,582,400, which is past int.MaxValue.
            var offset = (long)index * upload.ChunkSize;
            // Only the last chunk is short. For example, 10,000,000 bytes in 4,194,304-byte chunks
            // gives two full chunks and a last chunk of 1,611,392 bytes.
            var length = (int)Math.Min(upload.ChunkSize, upload.Bytes - offset);
            var chunk = ReadChunk(upload.File, offset, length);
            var response = await _api.PutBytesAsync(
                "sync/snapshots/" + upload.SnapshotId + "/chunks/" + index.ToString(CultureInfo.InvariantCulture),
                chunk, credential.Token,
                new Dictionary<string, string>
                {
                    ["X-Chunk-Sha256"] = Convert.ToHexStringLower(SHA256.HashData(chunk)),
                },
                _options.SnapshotChunkTimeout, ct).ConfigureAwait(false);
            if (!response.IsSuccess)
                return await FailedAsync(response, upload, Stage.Chunk, credential, ct).ConfigureAwait(false);

            upload = upload with { ChunksDone = index + 1 };
            await SaveAsync(upload).ConfigureAwait(false);
            progressed?.Invoke();
            sent++;
        }

        // Committed is saved right after the commit, so a restart does not commit twice. A
        // reconcile that sees "uploading" clears it again.
        if (!upload.Committed)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                ["sha256"] = upload.Sha256,
                ["rows"] = upload.Rows,
            });
            var response = await _api.PostAsync(
                "sync/snapshots/" + upload.SnapshotId + "/commit", body, credential.Token, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccess)
                return await FailedAsync(response, upload, Stage.Commit, credential, ct).ConfigureAwait(false);
            upload = upload with { Committed = true };
            await SaveAsync(upload).ConfigureAwait(false);
            progressed?.Invoke();
        }

        var status = await _api.GetAsync("sync/snapshots/" + upload.SnapshotId, credential.Token, ct)
            .ConfigureAwait(false);
        if (!status.IsSuccess)
            return await FailedAsync(status, upload, Stage.Poll, credential, ct).ConfigureAwait(false);
        // A null answer here means the cloud still reports "uploading" after the commit, and the
        // file is polled again next round.
        return (await OnStatusAsync(upload, status.Body, progressed).ConfigureAwait(false)).Answer
               ?? new SnapshotResult(SnapshotOutcome.Uploading, null, null);
    }

    /// <summary>
    /// Asks the cloud about a snapshot this process has not yet spoken of, and reconciles what it
    /// says with what the file says.
    /// </summary>
    private async Task<(SnapshotResult? Answer, Upload? Resumed)> ReconcileAsync(Upload upload,
        DeviceCredential credential, Action? progressed, CancellationToken ct)
    {
        var status = await _api.GetAsync("sync/snapshots/" + upload.SnapshotId, credential.Token, ct)
            .ConfigureAwait(false);
        if (!status.IsSuccess)
            return (await FailedAsync(status, upload, Stage.Poll, credential, ct).ConfigureAwait(false), null);
        var (answer, resumed) = await OnStatusAsync(upload, status.Body, progressed).ConfigureAwait(false);
        // The id counts as confirmed only when the upload goes on. A terminal or failed answer
        // leaves it unknown, so the next round asks the cloud again.
        if (answer is null) _known = upload.SnapshotId;
        return (answer, resumed);
    }

    /// <summary>
    /// Returns a null answer when the upload should continue, with <c>Resumed</c> holding the chunk
    /// count the cloud reported; otherwise the answer to give this round.
    /// </summary>
    private async Task<(SnapshotResult? Answer, Upload? Resumed)> OnStatusAsync(Upload upload,
        JsonElement body, Action? progressed)
    {
        switch (Text(body, "status"))
        {
            case "uploading":
            {
                // Only the unbroken run of chunks from the first one counts as sent; anything after
                // a gap is sent again.
                var received = body.TryGetProperty("chunks_received", out var list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetInt32()).ToHashSet()
                    : new HashSet<int>();
                // Only chunks counted from 0 without a gap count as done. If chunks 0, 1, 3 were
                // received, done is 2 and chunk 3 is sent again. The value is capped at Chunks so
                // a larger reply cannot move past the end of the file.
                var done = 0;
                while (received.Contains(done)) done++;
                // The cloud's chunk size replaces the stored one, because offsets must match the
                // cloud's own chunking. Committed is cleared because "uploading" means the commit
                // did not take.
                var resumed = upload with { ChunkSize = ChunkSizeOf(body, upload.ChunkSize), ChunksDone = Math.Min(done, upload.Chunks), Committed = false };
                await SaveAsync(resumed).ConfigureAwait(false);
                progressed?.Invoke();
                return (null, resumed);
            }
            case "importing":
                if (!upload.Committed)
                {
                    upload = upload with { Committed = true };
                    await SaveAsync(upload).ConfigureAwait(false);
                    progressed?.Invoke();
                }
                return (new SnapshotResult(SnapshotOutcome.Importing,
                    _db.Clock.Now + _options.SnapshotPollInterval, null), upload);
            // Completed removes the record and the file, so this snapshot is never polled again.
            case "live":
                await SyncState.WriteAsync(_db, s => Completed(s, upload)).ConfigureAwait(false);
                progressed?.Invoke();
                return (new SnapshotResult(SnapshotOutcome.Live, null, null), null);
            case "superseded":
                await SyncState.WriteAsync(_db, s => Drop(s, upload)).ConfigureAwait(false);
                progressed?.Invoke();
                return (new SnapshotResult(SnapshotOutcome.NotNeeded, null, null), null);
            case "error":
            {
                // The cloud's own error text is shown to the user when it gives one.
                var reason = Text(body, "error") ?? "The cloud could not import this PC's data.";
                var problem = new SyncProblem("mirror.import_failed",
                    "QuavaRix Cloud could not read in this PC's data: " + reason, _db.Clock.Now);
                var until = await _db.WriteAsync(s =>
                {
                    // The file is dropped and a fresh one is taken after a pause.
                    Discard(s, upload, "cloud_import_failed");
                    return Delay(s, problem, _options.PausedRecheckInterval);
                }).ConfigureAwait(false);
                progressed?.Invoke();
                return (new SnapshotResult(SnapshotOutcome.BackingOff, until, problem with { Until = until }),
                    null);
            }
            // An unknown or missing status is treated as importing and polled later, rather than
            // dropping the file.
            default:
                return (new SnapshotResult(SnapshotOutcome.Importing,
                    _db.Clock.Now + _options.SnapshotPollInterval, null), upload);
        }
    }

    /// <summary>The chunk size the cloud says it is using for this snapshot (fallback: this code's own).</summary>
    private int ChunkSizeOf(JsonElement body, int fallback = 0) =>
        Number(body, "chunk_size") is { } size && size > 0
            ? (int)Math.Min(size, int.MaxValue)
            : fallback <= 0 ? _options.MaxSnapshotChunkBytes : fallback;

    private async Task<SnapshotResult> FailedAsync(ApiResponse response, Upload upload, Stage stage,
        DeviceCredential credential, CancellationToken ct)
    {
        // With no error body, the HTTP status becomes the code, for example "http.503".
        var error = response.Error ?? new ApiError("http." + response.Status.ToString(CultureInfo.InvariantCulture), "QuavaRix Cloud answered HTTP " + response.Status + ".");
        var now = _db.Clock.Now;
        var problem = new SyncProblem(error.Code, "Uploading this PC's data to QuavaRix Cloud: " + error.Message, now);
        // Whatever happens next, this process has not confirmed the cloud holds this id.
        _known = null;

        if (error.Code == "snapshot.shop_has_data")
        {
            // ANOTHER PC has this shop's history, which the Cloud will not overwrite. Retrying
            // changes nothing, so sync is turned off here instead.
            var refused = new SyncProblem(error.Code,
                "QuavaRix Cloud already holds this shop's data from another PC, so this PC's data was not sent and Cloud Sync was turned off here. Restore this PC from QuavaRix Cloud instead (Settings → About).", now);
            await SyncState.WriteAsync(_db, s =>
            {
                SyncSwitch.TurnOffRefused(s, refused);
                SyncState.SetProblem(s, "sync.last_error", refused);
            }).ConfigureAwait(false);
            return new SnapshotResult(SnapshotOutcome.Refused, null, refused);
        }

        // On 401 or a device mismatch the stored credential is dropped, so the next round reports
        // NeedsEnrolment. The file record is kept, and Usable decides whether it survives the new
        // enrolment.
        if (response.Status == 401 || error.Code == "sync.device_mismatch")
        {
            _store.Clear();
            await SyncState.WriteAsync(_db, s => SyncState.SetProblem(s, "sync.last_error", problem))
                .ConfigureAwait(false);
            return new SnapshotResult(SnapshotOutcome.NeedsEnrolment, null, problem);
        }

        // A 404 at the create step is not handled here, because no id exists yet to forget.
        if (response.Status == 404 && stage != Stage.Create)
        {
            // The cloud forgot the snapshot: the same file is offered again from its first chunk.
            await SaveAsync(upload with { SnapshotId = null, ChunkSize = 0, ChunksDone = 0, Committed = false })
                .ConfigureAwait(false);
            return new SnapshotResult(SnapshotOutcome.BackingOff, null, problem);
        }

        // "This snapshot is no longer being uploaded" and "chunks are missing" are settled by the
        // cloud's own record of the snapshot: the upload resumes from what it says it holds.
        if (stage is Stage.Chunk or Stage.Commit && error.Code is "snapshot.not_uploading" or "snapshot.chunks_missing")
        {
            // The progress callback is not passed here, so a failure path does not report
            // progress. A null answer means the cloud said "uploading" and the saved chunk count
            // was corrected, so this round ends with a backoff.
            var (answer, _) = await ReconcileAsync(upload, credential, null, ct).ConfigureAwait(false);
            return answer
                ?? new SnapshotResult(SnapshotOutcome.BackingOff, null, problem);
        }

        // A commit the cloud refuses outright drops the file; a fresh one is taken after the
        // longest backoff.
        if (stage == Stage.Commit && response.Status is 409 or 413 or 422
            && error.Code != "snapshot.changed_during_commit")
        {
            var refusedUntil = await _db.WriteAsync(s =>
            {
                Discard(s, upload, "cloud_refused: " + error.Code);
                return Delay(s, problem, _options.BackoffCap);
            }).ConfigureAwait(false);
            return new SnapshotResult(SnapshotOutcome.BackingOff, refusedUntil, problem with { Until = refusedUntil });
        }

        // Transient failures, a chunk whose sum did not match and a change during the commit are
        // retried on the ordinary backoff; anything else waits for the paused recheck.
        var transient = response.IsTransient
                        || error.Code is "snapshot.chunk_sha256_mismatch" or "snapshot.changed_during_commit";
        var until = await _db.WriteAsync(s => transient
            ? Retry(s, problem, response.RetryAfter)
            : Delay(s, problem, _options.PausedRecheckInterval)).ConfigureAwait(false);
        return new SnapshotResult(SnapshotOutcome.BackingOff, until, problem with { Until = until });
    }

    private DateTimeOffset Retry(DbSession s, SyncProblem problem, TimeSpan? retryAfter)
    {
        var attempts = (int)SyncState.GetLong(s, "sync.mirror.attempts") + 1;
        var delay = _backoff.Delay(attempts);
        // The server's Retry-After can only lengthen the wait, never shorten the backoff.
        if (retryAfter is { } wait && wait > delay) delay = wait;
        // The attempt count rises only on transient retries. SaveAsync clears it after any saved
        // progress, so the backoff starts over once a step succeeds.
        SyncState.Set(s, "sync.mirror.attempts", (long)attempts);
        return Delay(s, problem, delay);
    }

    private static DateTimeOffset Delay(DbSession s, SyncProblem problem, TimeSpan delay)
    {
        var until = s.Database.Clock.Now + delay;
        SyncState.SetTime(s, "sync.mirror.next_attempt_at", until);
        SyncState.SetProblem(s, "sync.last_error", problem with { Until = until });
        return until;
    }

    private static void Completed(DbSession s, Upload upload)
    {
        SyncState.Delete(s, "sync.mirror.upload");
        SyncState.Delete(s, "sync.mirror.attempts");
        SyncState.Delete(s, "sync.mirror.next_attempt_at");
        SyncState.SetTime(s, "sync.mirror.snapshot_at", s.Database.Clock.Now);
        // A request made while this very file was in flight is about rows that went into it.
        if (SyncState.Get(s, "sync.mirror.snapshot_required") == "cloud_asked")
            SyncState.Delete(s, "sync.mirror.snapshot_required");
        // Only once the cloud confirms does the file come off disk; a failed delete is swept up the
        // next time one is taken.
        s.AfterCommit(() => TryDelete(upload.File));
    }

    private static void Discard(DbSession s, Upload upload, string? reason)
    {
        SyncState.Delete(s, "sync.mirror.upload");
        // The abandoned upload still leaves a snapshot owed, with the reason it was dropped.
        MirrorState.RequireSnapshot(s, reason);
        s.AfterCommit(() => TryDelete(upload.File));
    }

    private static void Drop(DbSession s, Upload upload)
    {
        SyncState.Delete(s, "sync.mirror.upload");
        SyncState.Delete(s, "sync.mirror.attempts");
        SyncState.Delete(s, "sync.mirror.next_attempt_at");
        s.AfterCommit(() => TryDelete(upload.File));
    }

    /// <summary>
    /// Removes this shop's snapshot upload — its record and its file — when the shop stops syncing,
    /// so a half-sent snapshot does not outlive the sync that created it.
    /// </summary>
    internal static void Abandon(DbSession s)
    {
        // The file path is read before the record is deleted, and the file is removed only after
        // the commit.
        if (Load(s) is { } upload)
            s.AfterCommit(() => TryDelete(upload.File));
        SyncState.Delete(s, "sync.mirror.upload");
        SyncState.Delete(s, "sync.mirror.snapshot_required");
        SyncState.Delete(s, "sync.mirror.attempts");
        SyncState.Delete(s, "sync.mirror.next_attempt_at");
    }

    internal static Upload? Load(DbSession s)
    {
        var text = SyncState.Get(s, "sync.mirror.upload");
        if (string.IsNullOrEmpty(text)) return null;
        try { return JsonSerializer.Deserialize<Upload>(text, Outbox.Json); }
        catch (JsonException) { if (s.IsWrite) SyncState.Delete(s, "sync.mirror.upload"); return null; }
    }

    private static void Save(DbSession s, Upload upload) =>
        SyncState.Set(s, "sync.mirror.upload", JsonSerializer.Serialize(upload, Outbox.Json));

    private Task SaveAsync(Upload upload) => SyncState.WriteAsync(_db, s =>
    {
        Save(s, upload);
        // Any saved progress clears the attempt count, so the next failure backs off from the
        // first step.
        SyncState.Delete(s, "sync.mirror.attempts");
    });

    private static byte[] ReadChunk(string path, long offset, int length)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        source.Seek(offset, SeekOrigin.Begin);
        var buffer = new byte[length];
        // ReadExactly throws if the file is shorter than expected, rather than sending a short
        // chunk.
        source.ReadExactly(buffer);
        return buffer;
    }

    private static string Sha256Of(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(input));
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static long? Number(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private enum Stage { Create, Chunk, Commit, Poll }

    /// <summary>
    /// The file on disk and how far its upload has got. One instance is this device's own snapshot
    /// upload; each step stores a changed copy.
    /// </summary>
    internal sealed record Upload(string File, long Bytes, string Sha256, long Rows, long AsOfSeq,
        long UserVersion, string DeviceId, string CreatedAt, string? SnapshotId = null,
        int ChunkSize = 0, int ChunksDone = 0, bool Committed = false)
    {
        /// <summary>
        /// This is a ceiling division. For example, 10,000,000 bytes in 4,194,304-byte chunks is 3
        /// chunks. The result is 0 until the cloud has given a chunk size, so the chunk loop sends
        /// nothing before a snapshot id exists.
        /// </summary>
        public int Chunks => ChunkSize > 0 ? (int)((Bytes + ChunkSize - 1) / ChunkSize) : 0;
        /// <summary>Bytes the cloud now holds: chunks are fixed-size, so nothing else can be behind it.</summary>
        public long BytesSent => ChunkSize > 0 ? Math.Min(Bytes, (long)ChunksDone * ChunkSize) : 0;
    }
}
