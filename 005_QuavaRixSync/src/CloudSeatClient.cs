using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;

namespace QuavaRix.Sync;

/// <summary>
/// The PC's side of the conversation about seats, signing in and downloading the
/// copy of the shop, all the way down to the replica.
///
/// The transport is <see cref="SyncApiClient"/>. The device token is passed explicitly
/// on each call that needs one.
/// </summary>
public sealed class CloudSeatClient
{
    /// <summary>
    /// Snake-case naming matches the cloud's field names for the property names built below.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
    };

    private readonly SyncApiClient _api;
    public CloudSeatClient(SyncApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Signs in and assembles the screen's answer out of the reply.
    /// The sign-in token travels in the body and nowhere else.
    /// </summary>
    public async System.Threading.Tasks.Task<CloudSeatResult<CloudSignInAnswer>> SignInAsync(
            CloudSignInRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            login = request.Login.Trim(),
            username = string.IsNullOrWhiteSpace(request.Username) ? null : request.Username.Trim(),
            password = request.Password,
            machine_id = request.MachineId,
            install_id = request.InstallId,
            pc_name = request.PcName,
            app_version = request.AppVersion,
            counter_tag = request.CounterTag,
            counter_name = request.CounterName
        }, Json);
        var response = await _api.PostAsync("pc/sign-in", body, null, ct).ConfigureAwait(false);
        if (!response.IsSuccess)
            return new CloudSeatResult<CloudSignInAnswer>(null, response.Error, null);
        var root = response.Body;
        // A missing actor leaves a default element whose kind is Undefined, so each read below
        // falls back to its default. For example, no actor gives ActorKind "owner" and an empty
        // ActorName.
        var actor = root.TryGetProperty("actor", out var a) ? a : default;
        var shopName = root.TryGetProperty("shop", out var s) ? Str(s, "name") : null;
        var actorKind = actor.ValueKind == JsonValueKind.Object ? Str(actor, "kind") : null;
        var actorName = actor.ValueKind == System.Text.Json.JsonValueKind.Object ? Str(actor, "name") : null;
        var signInToken = Str(root, "signin_token") ?? string.Empty;
        var device = root.TryGetProperty("seat", out var d) ? d : default;
        var seats = root.TryGetProperty("seats", out var k) ? k : default;
        return new CloudSeatResult<CloudSignInAnswer>(new CloudSignInAnswer(
            Token: signInToken,
            ShopName: shopName ?? string.Empty,
            ActorKind: actorKind ?? "owner",
            ActorName: actorName ?? string.Empty,
            AdminUsername: actor.ValueKind == JsonValueKind.Object ? Str(actor, "admin_username") : null,
            Branches: Branches(root),
            HasSeat: device.ValueKind == JsonValueKind.Object
                                && device.TryGetProperty("existing", out var ex)
                                && ex.ValueKind == JsonValueKind.True,
            SeatsLimit: seats.ValueKind == JsonValueKind.Object ? (int)(Long(seats, "limit") ?? 0) : 0,
            SeatsUsed: seats.ValueKind == JsonValueKind.Object ? (int)(Long(seats, "used") ?? 0) : 0), null, null);
    }

    /// <summary>Takes (or keeps) a seat. A full shop comes back as <see cref="SeatsFull"/>.</summary>
    public async System.Threading.Tasks.Task<CloudSeatResult<SeatGrant>> ReserveAsync(
            string signInToken, long? branch, CancellationToken ct = default)
    {
        var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            signin_token = signInToken,
            branch
        }, Json);
        var response = await _api.PostAsync("pc/seat", body, null, ct).ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            var err = response.Error;
            // Only the seat.full code gets the parsed list of seated PCs; every other failure
            // carries the error alone.
            return err is not null && err.Code == "seat.full"
                ? new CloudSeatResult<SeatGrant>(null, err, ParseFull(err))
                : new CloudSeatResult<SeatGrant>(null, response.Error, null);
        }
        return new CloudSeatResult<SeatGrant>(ParseGrant(response.Body), null, null);
    }

    /// <summary>
    /// Decodes the answer of pc/seat into a grant: the licence, the device credential
    /// and the facts of the seat.
    /// </summary>
    internal static SeatGrant ParseGrant(JsonElement root)
    {
            // GetProperty throws KeyNotFoundException when licence, device or seat is absent, so
            // those three objects are required while every field inside them is optional.
            var lic = root.GetProperty("licence");
            var dev = root.GetProperty("device");
            var st = root.GetProperty("seat");
            var t = dev.TryGetProperty("tenant", out var tn) ? tn : default;
            var licence = new SeatLicence(
                Token: Str(lic, "token") ?? string.Empty,
                CustomerId: Long(lic, "customer_id") ?? 0,
                CustomerName: Str(lic, "customer_name"),
                LicenceKey: Str(lic, "license_key") ?? string.Empty,
                ShopName: Str(lic, "shop_name"),
                Product: Str(lic, "product"),
                ExpiresAt: Str(lic, "expires_at") ?? string.Empty,
                TokenExpiresAt: Str(lic, "token_expires_at"),
                IsTrial: lic.TryGetProperty("is_trial", out var tr) && tr.ValueKind == JsonValueKind.True,
                SeatLimit: Long(lic, "seat_limit") is { } sl ? (int)sl : null);
            var device = new DeviceCredential(
                Token: Str(dev, "token") ?? string.Empty,
                DeviceId: Str(dev, "id") ?? string.Empty,
                TenantId: t.ValueKind == JsonValueKind.Object ? Str(t, "id") ?? string.Empty : string.Empty,
                ExpiresAt: Date(dev, "expires_at"),
                TenantName: t.ValueKind == JsonValueKind.Object ? Str(t, "name") : null);
            var seat = new SeatFacts(
                Writer: Long(st, "writer") ?? -1,
                Branch: Long(st, "branch") ?? 1,
                BranchName: Str(st, "branch_name") ?? string.Empty,
                InvoicePrefix: Str(st, "invoice_prefix") ?? string.Empty,
                DrawerName: Str(st, "drawer_name") ?? string.Empty,
                Reused: st.TryGetProperty("reused", out var ru) && ru.ValueKind == JsonValueKind.True);
            return new SeatGrant(licence, device, seat,
                AdminUsername: Str(root, "admin_username"),
                PushLastSeq: Long(dev, "push_last_seq") ?? 0L);
    }

    /// <summary>
    /// Brings the local database into the relationship the grant describes: the seat's
    /// writer and invoice prefix, the shop's identity in the sync settings, and the
    /// downloaded copy of the shop applied to the replica.
    /// </summary>
    public async Task<ApiError?> JoinAsync(AgroDatabase db, IDeviceCredentialStore store,
        SeatGrant grant, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(grant);
        // The seat's writer and prefix are set before the download, so they are recorded even if
        // the download fails and this method returns its error.
        await Task.Run(
            () => TwoWayState.JoinSeat(
                db, grant.Seat.Writer, grant.Seat.InvoicePrefix), ct).ConfigureAwait(false);
        Adopt(db, store, grant);
        // A failed download returns its error after the shop's identity has already been adopted;
        // nothing is undone.
        var copy = await DownloadAsync(grant.Device, ct).ConfigureAwait(false);
        if (!copy.Ok)
            return copy.Error;
        await Task.Run(() =>
            {
                // The copy is applied off the calling thread; every row is accepted by the filter.
                ReplicaDownload.Apply(db, copy.Value!, _ => true);
            }, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Records the PC's claim on its shop in one transaction: the device identity,
    /// the shop it is bound to and the instant of the claim; the paused state and
    /// the pull cursor are cleared, and the push sequence is raised to the cloud's
    /// when the cloud's is higher.
    ///
    /// A changed device identity means a different cloud device now holds this
    /// settings file: the push sequence is reset and mirror snapshots are abandoned.
    /// The device credential is then saved to the store.
    /// </summary>
    public static void Adopt(AgroDatabase db, IDeviceCredentialStore store, SeatGrant grant)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(grant);
        db.Write(s =>
        {
            // A changed device identity means a different cloud device now holds this
            // settings file. The push sequence is reset, or every sequence would be
            // rejected from now on.
            var previous = SyncState.Get(s, "sync.device_id");
            // The comparison ignores case, so the same device id in different letter case is not
            // treated as a new device and keeps its push sequence and snapshots.
            if (previous is not null && !string.Equals(previous, grant.Device.DeviceId,
                StringComparison.OrdinalIgnoreCase))
            {
                // The reset and abandonment happen only when a previous id exists; a first join
                // has nothing to reset.
                SyncPusher.ResetSequence(s);
                MirrorSnapshots.Abandon(s);
            }
            SyncState.Set(s, "sync.device_id", grant.Device.DeviceId);
            SyncState.Set(s, "sync.tenant_id", grant.Device.TenantId);
            SyncState.Set(s, "sync.tenant_name", grant.Device.TenantName);
            SyncState.Set(s, "sync.tenant_sync_enabled", "1");
            SyncState.SetTime(s, "sync.enrolled_at", s.Database.Clock.Now);
            SyncState.Delete(s, "sync.paused");
            SyncState.Delete(s, "sync.pull.cursor");
            // The cloud's sequence only ever raises the local one here, so a lower cloud value
            // never moves the push sequence back. After a device change the reset above runs
            // first, so the comparison is against the reset value.
            if (grant.PushLastSeq > SyncState.GetLong(s, "sync.push.last_seq", 0L))
                SyncState.Set(s, "sync.push.last_seq", grant.PushLastSeq);
            return true;
        });
        // The credential is saved only after the settings transaction has returned, so the store
        // never holds a device whose identity was not recorded in the database.
        store.Save(grant.Device);
    }

    // Freeing a seat

    public async Task<CloudSeatResult<string>> FreeAsync(string signInToken, string deviceId, CancellationToken ct = default)
    {
        var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            signin_token = signInToken,
            device_id = deviceId
        }, Json);
        var response = await _api.PostAsync("pc/seats/free", body, null, ct).ConfigureAwait(false);
        return response.IsSuccess ? new CloudSeatResult<string>("freed", null, null) : new CloudSeatResult<string>(null, response.Error, (SeatsFull?)null);
    }

    // Copy of the shop (the replica)

    /// <summary>
    /// Downloads the copy of the shop for a seat holder and decodes it; committing it
    /// is the caller's decision, so nothing is opened or cleared here. A missing or
    /// damaged copy comes back as an error.
    /// </summary>
    public async Task<CloudSeatResult<MasterCopy>> DownloadAsync(DeviceCredential credential, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // The download is allowed ten minutes, since a whole shop copy can be large.
        var (response, raw, _) = await _api.GetBytesAsync(
            "sync/copy", credential.Token, TimeSpan.FromMinutes(10), ct).ConfigureAwait(false);
        // A success status with no bytes is reported as an unexpected answer rather than as an
        // empty copy.
        if (!response.IsSuccess || raw is null)
        {
            // No body with a success status: a protocol failure, not a valid empty copy.
            return new CloudSeatResult<MasterCopy>(null, response.Error ?? new ApiError(
                "network.unexpected_answer",
                "QuavaRix Cloud sent no copy of the shop.", null, null), null);
        }
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            return new CloudSeatResult<MasterCopy>(MasterCopy.Parse(doc.RootElement), null, null);
        }
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException or InvalidDataException
                or KeyNotFoundException or FormatException)
        {
            return new CloudSeatResult<MasterCopy>(null, new ApiError(
                "copy.invalid",
                "The copy of the shop arrived damaged or incomplete. Try again.", null, null), null);
        }
    }

    // System-user credentials, cloud direction

    /// <summary>
    /// Sends every queued staff password change to the cloud in one request and
    /// applies the answer per user.
    ///
    /// Outcomes:
    ///  * retry: stays queued, unless it reached the attempt ceiling, in which
    ///    case it is reported as refused;
    ///  * any other outcome is handed to <see cref="CredentialChannel.Answer"/>
    ///    together with the server's image, when the answer carries one.
    /// </summary>
    /// <returns>Changes settled this round.</returns>
    public async Task<CloudSeatResult<string>> SendCredentialsAsync(
            AgroDatabase db, DeviceCredential credential, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(credential);
        var queued = CredentialChannel.Queued(db);
        // An empty queue sends nothing and reports "0" settled.
        if (queued.Count == 0) return new CloudSeatResult<string>("0", null, null);
        var body =
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
                {
                    changes = queued.Select(q => new
                    {
                        user_id = q.UserId,
                        algorithm = q.Algorithm,
                        iterations = q.Iterations,
                        salt = q.Salt,
                        hash = q.Hash,
                        changed_at = q.ChangedAt,
                        actor_user_id = q.ActorUserId
                    })
                }, Json);
        var response = await _api.PostAsync("sync/credentials", body, credential.Token, ct).ConfigureAwait(false);
        if (!response.IsSuccess) return new CloudSeatResult<string>(null, response.Error, (SeatsFull?)null);
        return new CloudSeatResult<string>(
                    ApplyCredentialAnswers(db, queued, response.Body).ToString(
                        System.Globalization.CultureInfo.InvariantCulture), null, null);
    }

    /// <summary>
    /// Applies the cloud's answers to the queue and the local images. Separated
    /// from the network call so the settlement rules are testable offline.
    /// </summary>
    public static int ApplyCredentialAnswers(AgroDatabase db,
        IReadOnlyList<CredentialChannel.Pending> queued, System.Text.Json.JsonElement body)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(queued);
        var settled = 0;
        // A body without a results property enumerates the default array enumerator, which yields
        // nothing, so zero is settled rather than an exception thrown. A results value that is not
        // an array makes EnumerateArray throw.
        foreach (var result in body.TryGetProperty("results", out var r)
            ? r.EnumerateArray()
            : default)
        {
            // A missing or non-numeric user_id becomes 0, which matches no queued change unless a
            // queued change has user id 0; answers for users not in this round's queue are
            // skipped.
            var userId = Long(result, "user_id") ?? 0;
            var pending = queued.FirstOrDefault(q => q.UserId == userId);
            if (pending is null) continue;
            // An answer without an outcome is treated as retry, so the change stays queued rather
            // than being settled on a partial reply.
            var outcome = Str(result, "outcome") ?? "retry";
            // the ceiling applies to retries only
            if (outcome == "retry" && pending.Attempts >= 20)
                outcome = "refused";
            IReadOnlyDictionary<string, object?>? image = null;
            if (result.TryGetProperty("image", out var ri) && ri.ValueKind == JsonValueKind.Object)
            {
                image = new Dictionary<string, object?>
                {
                    ["algorithm"] = Str(ri, "algorithm"),
                    ["iterations"] = Long(ri, "iterations") ?? 0,
                    ["salt"] = Str(ri, "salt"),
                    ["hash"] = Str(ri, "hash"),
                    ["updated_at"] = Str(ri, "updated_at")
                };
            }
            CredentialChannel.Answer(db, userId,
                Str(result, "changed_at") ?? pending.ChangedAt,
                outcome,
                image,
                Str(result, "message"));
            // Only non-retry outcomes count, so the returned number is the changes leaving the
            // queue this round, not the answers received.
            if (outcome != "retry") settled++;
        }
        return settled;
    }

    public async Task<CloudSeatResult<string>> DrainedAsync(DeviceCredential credential, long writer, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { writer }, Json);
        var response = await _api.PostAsync("pc/drained", body, credential.Token, ct).ConfigureAwait(false);
        // A success without a state string is reported as "drained".
        return response.IsSuccess
                ? new CloudSeatResult<string>(Str(response.Body, "state") ?? "drained", null, (SeatsFull?)null)
                : new CloudSeatResult<string>(null, response.Error, (SeatsFull?)null);
    }

    // Parsing helpers

    private static SeatsFull ParseFull(ApiError error)
    {
            var d = error.Details;
            var seats = new List<SeatedPc>();
            if (d is { } det && det.ValueKind == JsonValueKind.Object
                && det.TryGetProperty("seats", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in arr.EnumerateArray())
                {
                    seats.Add(new SeatedPc(
                        DeviceId: Str(x, "device_id") ?? string.Empty,
                        Writer: Long(x, "writer"),
                        Label: Str(x, "label") ?? "PC",
                        Branch: Long(x, "branch") ?? 1,
                        BranchName: Str(x, "branch_name") ?? string.Empty,
                        LastSeenAt: Date(x, "last_seen_at")));
                }
            }
            var info = d is { } d2 && d2.ValueKind == JsonValueKind.Object ? d2 : default;
            return new SeatsFull(
                Message: error.Message,
                Seats: seats,
                Limit: info.ValueKind == JsonValueKind.Object ? (int)(Long(info, "limit") ?? seats.Count) : seats.Count,
                Used: info.ValueKind == JsonValueKind.Object ? (int)(Long(info, "used") ?? seats.Count) : seats.Count,
                BuyUrl: info.ValueKind == JsonValueKind.Object ? Https(Str(info, "buy_url")) : null,
                UpgradeUrl: info.ValueKind == JsonValueKind.Object ? Https(Str(info, "upgrade_url")) : null);
    }

    private static IReadOnlyList<CloudBranch> Branches(JsonElement body)
    {
            if (!body.TryGetProperty("branches", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return [];
            return [.. arr.EnumerateArray().Select(b => new CloudBranch(
                    Long(b, "id") ?? 1, Str(b, "code") ?? string.Empty, Str(b, "name") ?? string.Empty))];
    }

    // Only https links are passed on, or http ones to a loopback address.
    private static string? Https(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
            ? u.ToString() : null;

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
           && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static long? Long(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
           && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : null;

    private static DateTimeOffset? Date(JsonElement e, string name)
    {
        var s = Str(e, name);
        return s is not null
               && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }
}
