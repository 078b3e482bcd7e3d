using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Mirror;
using QuavaRix.Data.Replication;
using QuavaRix.Migration.Reconciliation;

namespace QuavaRix.Sync;

/// <summary>
/// The shop, from its side: one offline shop moving to QuavaRix Cloud as the shop's FIRST PC, over the
/// internet, with the cloud's database building the shop and proving that it BECAME exactly the shop
/// that was here — every table compared by fingerprint, every total shown.
/// </summary>
public sealed class ShopMove
{
    /// <summary>No-return starts at <c>switch_asked</c>.</summary>
    public static readonly IReadOnlyList<string> Steps = new[]
    {
        "signed_in", "frozen", "snapshot", "uploaded", "verified", "backup",
        "switch_asked", "switched", "passwords", "downloaded", "done",
    };

    private readonly AgroDatabase _db;
    private readonly ICloudMoveApi _cloud;
    private readonly IShopMoveHost _host;
    private readonly IClock _clock;

    /// <summary>The size of one upload piece.</summary>
    public const int PieceBytes = 2 * 1024 * 1024;

    /// <summary>Called with each step's name once that step is recorded.</summary>
    public Action<string>? AfterStep { get; set; }

    public ShopMove(AgroDatabase db, ICloudMoveApi cloud, IShopMoveHost host, IClock? clock = null)
    {
        _db = db;
        _cloud = cloud;
        _host = host;
        _clock = clock ?? SystemClock.Instance;
    }

    /// <summary>Where a shop's move is, or <c>none</c>. Cheap — safe to call on every shell start.</summary>
    public static string StepOf(AgroDatabase database) =>
        MoveRecord.Read(database).GetValueOrDefault("step") ?? "none";

    /// <summary>True between <see cref="RunAsync" />'s first step and its last.</summary>
    public static bool InProgress(AgroDatabase database)
    {
        var step = StepOf(database);
        return step is not ("none" or "done");
    }

    /// <summary>True from <c>switch_asked</c> on: the cloud may already have been asked to switch, so the
    /// move can no longer be ended on this PC alone.</summary>
    public static bool PastNoReturn(string step) => Index(step) >= Index("switch_asked");

    /// <summary>
    /// An unknown step gives -1 and so sorts before every step, which runs the move from the start.
    /// </summary>
    private static int Index(string step) => Steps.ToList().IndexOf(step);

    // -- the check, and the two ways down ----------------------------------------------------

    /// <summary>The active users whose password is not yet held as a current strong hash.</summary>
    public static IReadOnlyList<string> UsersWithoutStrongHash(DbSession s)
    {
        var credentials = s.TableExists("v2_user_credentials");
        return s
            .Query("SELECT id, name, username, password FROM users WHERE is_active = 1 ORDER BY name, id")
            .Where(u => !credentials || Current(s, u.Long("id"), u.TextOrEmpty("password")) is null)
            .Select(u => $"{u.TextOrEmpty("name")} ({u.TextOrEmpty("username")})")
            .ToList();
    }

    /// <summary>The stored strong hash, valid only while its legacy hash (if any) still matches the
    /// login's password.</summary>
    private static DbRow? Current(DbSession s, long userId, string password)
    {
        var credential = s.QuerySingleOrDefault("SELECT * FROM v2_user_credentials WHERE user_id = @userId", new { userId });
        if (credential is null || credential.TextOrEmpty("algorithm") != "pbkdf2-sha256"
            || credential.TextOrEmpty("hash").Length == 0) return null;
        var legacy = credential.TextOrEmpty("legacy_hash");
        // A stored strong hash counts only while its legacy hash, when one is kept, still equals
        // the login's password; a changed password makes it stale.
        return legacy.Length > 0 && legacy != password ? null : credential;
    }

    /// <summary>
    /// Everything the shop can be told before any upload: whether the move is allowed at all, and what
    /// will be copied. A local read — <see cref="RunAsync" /> makes the cloud's own ruling.
    /// </summary>
    public MoveCheck Check()
    {
        return _db.Read(s =>
        {
            // A missing shop name shows as This shop.
            var name = s.Scalar("SELECT value FROM settings WHERE key = 'shop_name'") as string ?? "This shop";
            var state = TwoWayState.IsOn(s);
            // Another engine is refused first; a shop already on two-way state is refused only
            // when no move is in progress, so a half-finished move can still resume.
            var refused = s.Engine != DbEngineKind.PostgreSql
                ? "Moving to QuavaRix Cloud needs this PC's database on PostgreSQL. Update QuavaRix first."
                : state && !InProgressIn(s) ? "This shop already runs on QuavaRix Cloud."
                : null;
            var sold = CountIf(s, "sales");
            sold += CountIf(s, "wholesale_sales");
            return new MoveCheck(name, UsersWithoutStrongHash(s), sold, CountIf(s, "products"),
                CountIf(s, "customers"), state && !InProgressIn(s), refused);

            static bool InProgressIn(DbSession s)
            {
                var step = MoveRecord.Read(s).GetValueOrDefault("step");
                return step is not (null or "done");
            }
        });
    }

    // -- the move ----------------------------------------------------------------------------

    /// <summary>
    /// Runs the move from whatever step the record holds. Both outcomes are a <see cref="MoveOutcome" />,
    /// never thrown at a shopkeeper.
    /// </summary>
    public async Task<MoveOutcome> RunAsync(MoveTicket ticket, IProgress<MoveProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        void Checked(string s, string text, double? fraction = null) => progress?.Report(new MoveProgress(s, text, fraction));

        // A DIFFERENT shop's move on this database is not this move to resume, and must not look like one
        // that is done. The record is keyed by the cloud's id for the move it opened.
        var record = MoveRecord.Read(_db);
        var step = record.GetValueOrDefault("step") ?? "none";
        // A record opened under another cloud move id is not resumed. Before switch_asked it is
        // dropped and this move starts afresh; from switch_asked on it must be finished with its
        // own ticket.
        if (step is not "none" && record.GetValueOrDefault("id") is { } openId && openId != ticket.MoveId)
        {
            if (PastNoReturn(step))
                return new MoveOutcome(false, false,
                    "This PC is finishing another move to QuavaRix Cloud. Sign in with the same account to finish it.",
                    null, Array.Empty<string>(),
                    new ApiError("move.other", "Another move is open on this PC.", null), step);
            // Starting from none rewrites id, snapshot, digest, size, verdict and refusal below,
            // so nothing of the other move is reused.
            step = "none";
        }

        if (step == "done")
        {
            _host.OnCloud();
            return new MoveOutcome(true, false, "This shop runs on QuavaRix Cloud.", ReadVerdict(), Array.Empty<string>(), null, step);
        }

        // Step 1-2 — sign-in and the freeze. A move that stopped here asks the cloud about nothing: the
        // ticket is already in memory.
        if (Index(step) < Index("signed_in"))
        {
            // The snapshot fields are nulled so a retry cannot find a snapshot left by an earlier
            // move.
            Record(("id", ticket.MoveId), ("started_at", MoveRecord.Stamp(_clock.Now)),
                ("offline_key", _host.OfflineLicenceKey), ("step", "signed_in"),
                ("snapshot", null), ("snapshot_sha256", null), ("snapshot_bytes", null),
                ("verdict", null), ("refused", null));
            step = "signed_in";
            AfterStep?.Invoke(step);
        }

        if (Index(step) < Index("frozen"))
        {
            Checked("frozen", "Stopping new bills on this PC and its tills…");
            await Task.Run(() => MoveFreeze.Set(_db, null), ct).ConfigureAwait(false);
            step = Advance("frozen");
        }

        // Step 3 — the snapshot. One file, made once: every retry sends the SAME bytes, and the digest
        // proves it. Before uploading, the file is checked against its recorded digest — a missing file
        // or one whose bytes are wrong is rewritten, never uploaded.
        if (Index(step) < Index("snapshot"))
        {
            Checked("snapshot", "Taking a copy of the whole shop…");
            await Task.Run(WriteSnapshot, ct).ConfigureAwait(false);
            step = Advance("snapshot");
        }

        record = MoveRecord.Read(_db);
        var file = record.GetValueOrDefault("snapshot") ?? string.Empty;
        var sha = record.GetValueOrDefault("snapshot_sha256") ?? string.Empty;
        var size = long.Parse(record.GetValueOrDefault("snapshot_bytes") ?? "0", CultureInfo.InvariantCulture);
        if (Index(step) < Index("uploaded"))
        {
            // The recorded digest is the only proof the file on disk is the one whose size and
            // hash the cloud is sent. A deleted or altered file is rewritten and its new path,
            // digest and size are read back before any byte goes up.
            if (!File.Exists(file) || !string.Equals(Sha256(file), sha, StringComparison.OrdinalIgnoreCase))
            {
                await Task.Run(WriteSnapshot, ct).ConfigureAwait(false);
                record = MoveRecord.Read(_db);
                file = record["snapshot"];
                sha = record["snapshot_sha256"];
                size = long.Parse(record["snapshot_bytes"], CultureInfo.InvariantCulture);
            }

            var status = await _cloud.StatusAsync(ticket, ct).ConfigureAwait(false);
            if (!status.Ok) return MoveOutcome.Stopped(step, status.Error!, Words(status.Error!));
            // Bytes the cloud already holds are resumed from; a count beyond this file's size
            // cannot belong to this snapshot, so the upload restarts at 0.
            var offset = status.Value!.Received > size ? 0 : status.Value.Received;
            await using (var stream = File.OpenRead(file))
            {
                while (offset < size)
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    // A piece is at most PieceBytes, 2 MiB; for a 5 MiB file the pieces are 2, 2
                    // and 1 MiB. The cast is safe because the minimum never exceeds PieceBytes.
                    var body = new byte[(int)Math.Min(PieceBytes, size - offset)];
                    stream.ReadExactly(body);
                    // An empty snapshot reports full progress instead of dividing by zero.
                    Checked("uploaded", "Sending the copy to QuavaRix Cloud…", size == 0 ? 1 : (double)offset / size);
                    var sent = await _cloud.UploadAsync(ticket, offset, body, size, sha, ct).ConfigureAwait(false);
                    if (!sent.Ok)
                    {
                        // The cloud names the offset it actually holds; the loop jumps there and
                        // resends from that byte rather than failing the move.
                        if (sent.Error?.Code == "move.offset" && sent.Error.DetailLong("received") is { } at)
                        {
                            offset = at;
                            continue;
                        }
                        return MoveOutcome.Stopped(step, sent.Error!, Words(sent.Error!));
                    }
                    // The cloud's received count, not offset plus piece length, decides the next
                    // piece, so a partly stored piece is resent from where it stopped.
                    offset = sent.Value!.Received;
                }
            }
            step = Advance("uploaded");
        }

        // Step 5-6 — the cloud builds the shop and says what it proved, every table and every total.
        // A refusal ends the move; any other error leaves it waiting.
        if (Index(step) < Index("verified"))
        {
            Checked("verified", "QuavaRix Cloud is building the shop and checking every table and total…");
            var provision = await _cloud.VerifyAsync(ticket, ct).ConfigureAwait(false);
            if (!provision.Ok)
            {
                var error = provision.Error!;
                // A refusal ends the move and lifts the freeze; any other error returns with the
                // step unchanged so the same call can resume later.
                if (IsVerificationRefusal(error)) return await RefuseAsync(ticket, error, ct).ConfigureAwait(false);
                return MoveOutcome.Stopped(step, error, Words(error));
            }
            var verdict = provision.Value!.Verdict;
            Record(("verdict", verdict is null ? null : JsonSerializer.Serialize(verdict)));
            step = Advance("verified");
        }

        // Step 7 — the backup.
        if (Index(step) < Index("backup"))
        {
            Checked("backup", "Keeping a backup of the shop as it is now…");
            var name = await _host.BackupAsync(ct).ConfigureAwait(false);
            Record(("backup", name));
            step = Advance("backup");
        }

        // Step 8 — the point of no return. Recorded BEFORE the cloud is asked, so a crash in the window
        // keeps the move's finishing controls.
        if (Index(step) < Index("switch_asked")) step = Advance("switch_asked");

        // Step 9 — the switch itself. The cloud must give this PC the shop's first seat.
        SeatGrant grant;
        if (Index(step) < Index("switched"))
        {
            Checked("switched", "Switching the shop to QuavaRix Cloud…");
            var switched = await _cloud.SwitchAsync(ticket, ct).ConfigureAwait(false);
            if (!switched.Ok) return MoveOutcome.Stopped(step, switched.Error!, Words(switched.Error!));
            grant = switched.Value!;
            // Only writer 0 is accepted. Any other seat returns before passwords are queued, a
            // licence is adopted or the join is written.
            if (grant.Seat.Writer != 0)
                return MoveOutcome.Stopped(step, new ApiError("move.not_writer_zero",
                    "The cloud did not give this PC the shop's first seat.", null),
                    "QuavaRix Cloud answered with another seat. Nothing was changed here; contact Fenrelia support.");
            // Passwords are queued before the join, while the database is still frozen.
            await Task.Run(QueuePasswords, ct).ConfigureAwait(false);
            await _host.AdoptLicenceAsync(grant, ct).ConfigureAwait(false);
            await Task.Run(() => Join(grant), ct).ConfigureAwait(false);
            Record(("device", grant.Device.DeviceId), ("switched_at", MoveRecord.Stamp(_clock.Now)));
            step = Advance("switched");
        }

        // Step 10 — a crash after the switch but before the local join has no device credential yet.
        var credential = _host.Credentials.Load();
        // A stop after the switch but before the seat was stored leaves no credential. SwitchAsync
        // is asked again for the same ticket and its grant adopted, so the later steps always run
        // with a credential.
        if (credential is null)
        {
            var replayed = await _cloud.SwitchAsync(ticket, ct).ConfigureAwait(false);
            if (!replayed.Ok) return MoveOutcome.Stopped(step, replayed.Error!, Words(replayed.Error!));
            await _host.AdoptLicenceAsync(replayed.Value!, ct).ConfigureAwait(false);
            _db.WriteWhileFrozen(_ => { CloudSeatClient.Adopt(_db, _host.Credentials, replayed.Value!); return true; });
            credential = _host.Credentials.Load();
        }

        // Step 11-12 — the users' passwords, then the copy of the shop from the cloud.
        if (Index(step) < Index("passwords"))
        {
            Checked("passwords", "Sending the users' passwords (as strong hashes)…");
            var sent = await _cloud.SendCredentialsAsync(_db, credential!, ct).ConfigureAwait(false);
            if (!sent.Ok) return MoveOutcome.Stopped(step, sent.Error!, Words(sent.Error!));
            // A second send is made only while some queued entry has fewer than 3 attempts; its
            // result is not checked, and the step advances either way.
            if (CredentialChannel.Queued(_db).Any(q => q.Attempts < 3)) await _cloud.SendCredentialsAsync(_db, credential!, ct).ConfigureAwait(false);
            step = Advance("passwords");
        }

        if (Index(step) < Index("downloaded"))
        {
            Checked("downloaded", "Downloading the shop from QuavaRix Cloud…");
            var copy = await _cloud.DownloadAsync(credential!, ct).ConfigureAwait(false);
            if (!copy.Ok) return MoveOutcome.Stopped(step, copy.Error!, Words(copy.Error!));
            // The downloaded copy is applied over this database, which is why the outbox was
            // marked sent at the join.
            await Task.Run(() => ReplicaDownload.Apply(_db, copy.Value!, _ => false), ct).ConfigureAwait(false);
            step = Advance("downloaded");
        }

        // Step 14 — done. The freeze is OFF here: this PC sells now, and the record is gone except for
        // the step that says a move happened.
        MoveFreeze.Lift(_db);
        Record(("done_at", MoveRecord.Stamp(_clock.Now)));
        // Only step and the fields not named here survive, so StepOf still reports done on later
        // starts.
        MoveRecord.Clear(_db, "offline_key", "snapshot", "backup", "done_at", "id", "device", "switched_at", "verdict");
        Record(("step", "done"));
        AfterStep?.Invoke("done");
        _host.OnCloud();
        Checked("done", "This shop runs on QuavaRix Cloud.", 1.0);
        return new MoveOutcome(true, false,
            "This shop now runs on QuavaRix Cloud. This PC is its first PC, and it keeps billing offline when the internet drops.",
            ReadVerdict(), Array.Empty<string>(), null, "done");
    }

    /// <summary>
    /// Cancels an open move. Before <c>switch_asked</c> the move ends here, and the cloud is told when a
    /// ticket is at hand. At or after <c>switch_asked</c> the cloud must accept the cancel first: it may
    /// already have switched, and then the move can only be finished.
    /// </summary>
    public async Task<MoveOutcome> CancelAsync(MoveTicket? ticket, CancellationToken ct = default)
    {
        // Cancelling never needs a ticket before switch_asked; from switch_asked on it needs one
        // and the cloud's consent.
        var step = StepOf(_db);
        if (step is "none" or "done") return new MoveOutcome(false, false, "There is no move to cancel.", null, Array.Empty<string>(), null, step);
        if (PastNoReturn(step))
        {
            if (ticket is null)
                return MoveOutcome.Stopped(step, new ApiError("move.sign_in", "Sign in to finish or cancel the move.", null),
                    "QuavaRix Cloud may already run this shop. Sign in to finish the move, or to cancel it if the cloud never switched.");
            var cancelled = await _cloud.CancelAsync(ticket, ct).ConfigureAwait(false);
            // move.switched means the cloud already runs the shop, so only finishing remains and
            // the local record is left as is.
            if (!cancelled.Ok)
                return MoveOutcome.Stopped(step, cancelled.Error!, cancelled.Error!.Code == "move.switched"
                    ? "QuavaRix Cloud already runs this shop, so the move cannot be cancelled. Finish it."
                    : Words(cancelled.Error!));
        }
        else if (ticket is not null) await _cloud.CancelAsync(ticket, ct).ConfigureAwait(false);
        End(refused: null);
        return new MoveOutcome(false, false, "The move was cancelled. This shop stays on QuavaRix Offline, as it was.", null,
            Array.Empty<string>(), null, "none");
    }

    private async Task<MoveOutcome> RefuseAsync(MoveTicket ticket, ApiError error, CancellationToken ct)
    {
        var differences = Differences(error);
        // The cloud is told to cancel before the local freeze is lifted; its answer does not
        // change the refusal.
        await _cloud.CancelAsync(ticket, ct).ConfigureAwait(false);
        End(refused: error.Message);
        return new MoveOutcome(false, true,
            "The shop was not moved: QuavaRix Cloud's copy did not match this PC's data exactly, so nothing changed. This shop stays on QuavaRix Offline. Fenrelia support can look at it with the differences below.",
            null, differences, error, "none");
    }

    /// <summary>Ends a move that did not happen (cancelled, or refused): the shop is writable again, the
    /// offline key is dropped from the record, and a refusal is recorded with its time.</summary>
    private void End(string? refused)
    {
        MoveFreeze.Lift(_db);
        MoveRecord.Clear(_db, "offline_key");
        if (refused is not null)
            Record(("refused", refused), ("refused_at", MoveRecord.Stamp(_clock.Now)));
    }

    // -- the pieces --------------------------------------------------------------------------

    /// <summary>
    /// The snapshot of the frozen shop, written under the same barrier the freeze uses: no tender can
    /// commit between the figures the cloud's proof is compared against and the rows those figures sum.
    /// </summary>
    private void WriteSnapshot()
    {
        Directory.CreateDirectory(_host.WorkFolder);
        var record = MoveRecord.Read(_db);
        var id = record.GetValueOrDefault("id") ?? "move";
        // The file name keeps only letters, digits and dashes of the move id, at most 64 of them;
        // an absent id gives move-move.
        var file = Path.Combine(_host.WorkFolder, "move-" + SafeName(id) + ".quavarix-snapshot.gz");
        var part = file + ".part";
        // The figures and the rows are read under one frozen write, so no sale can commit between
        // the totals and the rows they sum.
        _db.WriteWhileFrozen(session =>
        {
            var figures = FinancialSnapshot.Build(new SessionFigureSource(session)).Figures
                .ToDictionary(f => f.Key, f => Dec.ToInvariant(f.Value), StringComparer.Ordinal);
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                ShopSnapshot.Write(session, output, figures, typeof(ShopMove).Assembly.GetName().Version?.ToString(3));
            return true;
        });
        // The snapshot is written to a .part file and moved into place whole, so a crash never
        // leaves a half-written file under the final name.
        File.Move(part, file, overwrite: true);
        Record(("snapshot", file), ("snapshot_sha256", Sha256(file)),
            ("snapshot_bytes", new FileInfo(file).Length.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Records the seat the cloud gave this PC on this shop's own database, marks the offline
    /// outbox as sent, and joins the two-way state with the seat's writer and invoice prefix.</summary>
    private void Join(SeatGrant grant)
    {
        _db.WriteWhileFrozen(_ =>
        {
            CloudSeatClient.Adopt(_db, _host.Credentials, grant);
            // Pending or retry outbox rows are marked acked: the cloud builds its state from the
            // snapshot, so those batches must not be sent again.
            if (_.TableExists("v2_sync_outbox"))
                _.Execute("UPDATE v2_sync_outbox SET status = 'acked', acked_at = @now WHERE status IN ('pending', 'retry')",
                    new { now = MoveRecord.Stamp(_clock.Now) });  // offline batches never left this PC — the copy is the state
            return true;
        });
        // An empty invoice prefix is passed on as null.
        TwoWayState.JoinSeat(_db, grant.Seat.Writer,
            string.IsNullOrEmpty(grant.Seat.InvoicePrefix) ? null : grant.Seat.InvoicePrefix);
        MoveRecord.ForgetLegacyFingerprints(_db);
    }

    /// <summary>
    /// Queues everyone on this shop whose password is held as a current strong hash, so that hash can be
    /// sent to the cloud. Anyone not yet queued is queued once.
    /// </summary>
    private void QueuePasswords()
    {
        _db.WriteWhileFrozen(s =>
        {
            foreach (var user in s.Query("SELECT id, password FROM users ORDER BY id"))
            {
                var id = user.Long("id");
                // Users without a current strong hash are skipped; they are not queued.
                if (Current(s, id, user.TextOrEmpty("password")) is null) continue; // no strong hash to send
                if (!CredentialChannel.IsQueued(s, id)) CredentialChannel.Queue(s, id, null);
            }
            return true;
        });
    }

    /// <summary>Advance and announce. The record write happens before the announcement, so whoever
    /// listens at <see cref="AfterStep" /> finds the step already recorded.</summary>
    private string Advance(string step)
    {
        Record(("step", step));
        AfterStep?.Invoke(step);
        return step;
    }

    private void Record(params (string Key, string? Value)[] values) =>
        MoveRecord.Write(_db, values.ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal));

    // -- reading ------------------------------------------------------------------------------

    private MoveVerdict? ReadVerdict()
    {
        var text = MoveRecord.Read(_db).GetValueOrDefault("verdict");
        // A missing or empty verdict gives null.
        return string.IsNullOrEmpty(text) ? null : JsonSerializer.Deserialize<MoveVerdict>(text);
    }

    /// <summary>Whether a verification error ENDS the move rather than interrupting it: a verdict or
    /// snapshot error is the cloud saying the shop did NOT become what was here.</summary>
    private static bool IsVerificationRefusal(ApiError error) => error.Code is
        "move.verify_failed" or "snapshot.figures_mismatch" or "snapshot.digest_mismatch" or "provision.verify_failed"
        || error.Code.StartsWith("snapshot.", StringComparison.Ordinal);

    /// <summary>The differences list inside an error's details, or the whole message as one entry when
    /// the cloud did not itemise.</summary>
    private static IReadOnlyList<string> Differences(ApiError error)
    {
        if (error.Details is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty("differences", out var list)
            && list.ValueKind == JsonValueKind.Array)
            return list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList();
        return new[] { error.Message };
    }

    /// <summary>An error on the move's own endpoints, as the move's own words: a network error becomes
    /// a sentence about waiting, anything else keeps the cloud's message.</summary>
    private static string Words(ApiError error) =>
        error.Code.StartsWith("network.", StringComparison.Ordinal)
            ? "QuavaRix Cloud could not be reached. The move waits where it stopped; try again when the internet is back. Nothing is lost."
            : error.Message;

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static string SafeName(string id) => new(id.Where(c => char.IsLetterOrDigit(c) || c == '-').Take(64).ToArray());

    private static long CountIf(DbSession s, string table) =>
        s.TableExists(table) ? (long)(s.Scalar("SELECT COUNT(*) FROM " + table) ?? 0L) : 0L;
}
