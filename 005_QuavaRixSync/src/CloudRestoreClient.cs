using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using QuavaRix.Data;

namespace QuavaRix.Sync;

/// <summary>
/// Restores a shop's data from QuavaRix Cloud on this PC.
///
/// The cloud builds a compressed copy of what it holds for the shop in numbered parts and checksums
/// it, both as a whole and per part. <c>sync/restore</c> says what is on offer, and
/// <c>sync/restores</c> builds one. A <c>building</c> answer is followed until it is <c>ready</c>.
/// Every part is checked against the manifest, and the whole file is then checked against the hash
/// the manifest named before a byte of it is trusted.
///
/// The result is a SQLite database on this PC.
/// </summary>
public sealed class CloudRestoreClient
{
    public const string DatabaseFile = "restore.db";
    public const string GzipFile = "restore.sqlite.gz";

    private readonly SyncApiClient api;
    private readonly IDeviceCredentialStore credentials;

    public CloudRestoreClient(SyncApiClient api, IDeviceCredentialStore credentials)
    {
        this.api = api;
        this.credentials = credentials;
    }

    /// <summary>How many times a part is downloaded before a failed checksum is reported.</summary>
    public int PartAttempts { get; init; } = 3;

    /// <summary>How long the download of one part may take.</summary>
    public TimeSpan PartTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>How often a building restore is asked about.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long the cloud may take to build a copy before the attempt is given up on.
    /// </summary>
    public TimeSpan BuildTimeout { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Asks whether QuavaRix Cloud has a copy of the shop to restore.
    /// <para>
    /// <paramref name="userVersion"/>, when given, is sent as <c>user_version</c> so the answer's
    /// <c>allowed</c> says whether a copy would be accepted for that version.
    /// </para>
    /// </summary>
    public Task<RestoreAvailability> CheckAsync(CancellationToken ct = default) =>
        CheckAsync(null, ct);

    public async Task<RestoreAvailability> CheckAsync(int? userVersion, CancellationToken ct = default)
    {
        var path = userVersion is { } v
            ? $"sync/restore?user_version={v.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            : "sync/restore";
        var body = Require(await api.GetAsync(path, Bearer(), ct).ConfigureAwait(false));
        var latest = body.TryGetProperty("snapshot", out var snapshot) && snapshot.ValueKind == JsonValueKind.Object
            ? snapshot : (JsonElement?)null;
        var latestError = latest is { } s && s.TryGetProperty("error", out var le) && le.ValueKind == JsonValueKind.Object
            ? le : (JsonElement?)null;
        var mirror = body.GetProperty("mirror");
        var mirrorError = body.TryGetProperty("error", out var mirrorErr) && mirrorErr.ValueKind == JsonValueKind.Object
            ? mirrorErr : (JsonElement?)null;

        return new RestoreAvailability(
            Available: body.GetProperty("available").GetBoolean(),
            ErrorCode: mirrorError?.GetProperty("code").GetString(),
            ErrorMessage: mirrorError?.GetProperty("message").GetString(),
            ShopName: body.GetProperty("shop").GetProperty("name").GetString() ?? string.Empty,
            MirrorStatus: mirror.GetProperty("status").GetString() ?? string.Empty,
            Rows: mirror.GetProperty("rows").GetInt64(),
            Tables: mirror.GetProperty("tables").GetInt32(),
            LastChangeAt: SyncState.ParseTime(mirror.TryGetProperty("last_change_at", out var at) && at.ValueKind == JsonValueKind.String ? at.GetString() : null),
            UserVersion: body.TryGetProperty("user_version", out var uv) && uv.ValueKind == JsonValueKind.Number ? uv.GetInt32() : null,
            Lineage: body.TryGetProperty("lineage", out var lin) && lin.ValueKind == JsonValueKind.String ? lin.GetString() : null,
            ThisDeviceIsFollowed: body.TryGetProperty("this_device_is_followed", out var fol) && fol.ValueKind == JsonValueKind.True,
            SnapshotAllowed: latest is { } allowedSource && allowedSource.TryGetProperty("allowed", out var allowed)
                && allowed.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? allowed.GetBoolean()
                    : null,
            SnapshotRefusalCode: latestError is { } codeSource && codeSource.TryGetProperty("code", out var refusalCode) ? refusalCode.GetString() : null,
            SnapshotRefusalMessage: latestError is { } messageSource && messageSource.TryGetProperty("message", out var refusalMessage) ? refusalMessage.GetString() : null,
            SnapshotRefusalReason: latestError is { } reasonSource && reasonSource.TryGetProperty("reason", out var refusalReason) ? refusalReason.GetString() : null);
    }

    /// <summary>
    /// Asks the cloud to build a snapshot now.
    /// </summary>
    public async Task<RestoreManifest> RequestAsync(CancellationToken ct = default)
    {
        var body = Require(await api.PostAsync("sync/restores", "{}"u8.ToArray(), Bearer(), ct).ConfigureAwait(false));
        return RestoreManifest.Parse(body);
    }

    /// <summary>Reads a restore's state once — what the PC polls while the cloud is building it.</summary>
    public async Task<RestoreManifest> GetAsync(string restoreId, CancellationToken ct = default)
    {
        var body = Require(await api.GetAsync($"sync/restores/{Uri.EscapeDataString(restoreId)}", Bearer(), ct).ConfigureAwait(false));
        return RestoreManifest.Parse(body);
    }

    /// <summary>
    /// Waits until the cloud has finished building <paramref name="manifest"/>'s snapshot. Parts are
    /// only fetchable once it is <c>ready</c>.
    /// </summary>
    public async Task<RestoreManifest> WaitUntilBuiltAsync(
        RestoreManifest manifest, IProgress<RestoreProgress>? progress = null, CancellationToken ct = default)
    {
        // The deadline is set once, before the first poll, so BuildTimeout bounds the whole wait
        // rather than each request.
        var deadline = DateTimeOffset.UtcNow + BuildTimeout;
        while (manifest.IsBuilding)
        {
            // Building reports zero totals because the size is not known until the manifest is
            // ready.
            progress?.Report(new RestoreProgress("building", 0, 0, 0, 0));
            // The deadline is checked before sleeping, so at most one PollInterval passes beyond
            // BuildTimeout before the give-up.
            if (DateTimeOffset.UtcNow > deadline)
            {
                throw new CloudRestoreException(
                    "restore.build_timeout",
                    "QuavaRix Cloud is taking too long to prepare your shop's data. Try again later.",
                    Transient: true);
            }
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            // Each poll replaces the manifest, so the loop ends on whatever status the cloud
            // reports next, such as ready, expired or failed.
            manifest = await GetAsync(manifest.RestoreId, ct).ConfigureAwait(false);
        }
        if (!manifest.IsReady)
        {
            // When the cloud sends no error code, one is built from the status. For example,
            // "failed" becomes "restore.failed".
            var code = manifest.ErrorCode ?? "restore." + manifest.Status;
            var message = manifest.ErrorMessage ?? $"QuavaRix Cloud could not prepare your shop's data ({manifest.Status}).";
            // An unfinished upload is something the shop can fix; re-asking later is the retry that works.
            var transientBuild = manifest.Status == "expired" || manifest.ErrorCode is "restore.mirror_behind" or "restore.build_unfinished" or "restore.build_failed";
            throw new CloudRestoreException(code, message, transientBuild);
        }
        return manifest;
    }

    /// <summary>
    /// Downloads the parts, assembles them, verifies the file and the database against the manifest,
    /// and leaves a verified <see cref="DatabaseFile"/> in <paramref name="folder"/>.
    /// </summary>
    public async Task<RestoreDownload> DownloadAsync(
        RestoreManifest manifest, string folder, IProgress<RestoreProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A restore that is still building, failed, or lacks either hash has nothing that could be
        // verified, so it is refused before any file is touched. This is reported as transient
        // because the cloud may still finish it.
        if (!manifest.IsReady || manifest.FileSha256 is null || manifest.DatabaseSha256 is null || manifest.Parts.Count == 0)
        {
            throw new CloudRestoreException("restore.not_ready", "The cloud has no file to download for this restore yet.", Transient: true);
        }
        // The parts must number 0..count-1 and add up to the file: either a mis-split file or a
        // tampered manifest means the assembled output is not the file the cloud checksummed.
        if (!manifest.Parts.Select(p => p.N).SequenceEqual(Enumerable.Range(0, manifest.Parts.Count))
            || manifest.Parts.Sum(p => p.Bytes) != manifest.FileBytes)
        {
            throw new CloudRestoreException("restore.manifest_invalid", "The list of parts the cloud sent does not add up to the file.", Transient: false);
        }

        Directory.CreateDirectory(folder);
        long done = 0;
        var downloaded = 0;
        var reused = 0;
        foreach (var part in manifest.Parts)
        {
            ct.ThrowIfCancellationRequested();
            var path = PartPath(folder, part.N);
            // A part left by an earlier run is kept only when both its size and its hash match the
            // manifest. This lets a restarted download skip work already done, and a partial or
            // damaged file is never reused.
            var hasValidCopy = File.Exists(path)
                && new FileInfo(path).Length == part.Bytes
                && Sha256File(path) == part.Sha256;
            if (hasValidCopy)
            {
                reused++;
            }
            else
            {
                // Removes a stale or mismatched copy before fetching, so a failed download cannot
                // leave an old file that looks current.
                TryDelete(path);
                await DownloadPartAsync(manifest, part, path, ct).ConfigureAwait(false);
                downloaded++;
            }
            // Progress counts bytes from the manifest, not from disk, so reused and downloaded
            // parts advance it alike. For example, parts of 4 MB and 3 MB report done = 4 MB, then
            // 7 MB of 7 MB.
            done += part.Bytes;
            progress?.Report(new RestoreProgress("downloading", done, manifest.FileBytes, part.N + 1, manifest.Parts.Count));
        }

        progress?.Report(new RestoreProgress("checking", manifest.FileBytes, manifest.FileBytes, manifest.Parts.Count, manifest.Parts.Count));
        var gzip = Path.Combine(folder, GzipFile);
        var gzipSha = Assemble(manifest, folder, gzip);
        // Every part already matched its own checksum, so this is the cheap second opinion: the whole
        // is what the cloud hashed, and the declared size must agree with the file on disk.
        if (gzipSha != manifest.FileSha256 || new FileInfo(gzip).Length != manifest.FileBytes)
        {
            TryDelete(gzip);
            throw new CloudRestoreException("restore.file_mismatch", "The downloaded parts do not make the file QuavaRix Cloud described. It will be downloaded again.", Transient: true);
        }

        var database = Path.Combine(folder, DatabaseFile);
        (string ActualSha, long Bytes) unpacked;
        try
        {
            // Only InvalidDataException is turned into an unreadable-file error. A gzip that fails
            // to unpack will fail the same way again, so it is not transient.
            unpacked = Decompress(gzip, database);
        }
        catch (InvalidDataException)
        {
            TryDelete(database);
            throw new CloudRestoreException("restore.file_unreadable", "The downloaded file cannot be unpacked.", Transient: false);
        }
        // Both hash and length are compared, so a database that matches only by length is still
        // rejected before any caller opens it.
        if (unpacked.ActualSha != manifest.DatabaseSha256 || unpacked.Bytes != manifest.DatabaseBytes)
        {
            TryDelete(database);
            throw new CloudRestoreException("restore.database_mismatch", "The unpacked database is not the one QuavaRix Cloud described.", Transient: false);
        }
        // The gzip has served its purpose; the verified database is what the rest of this reads.
        TryDelete(gzip);
        return new RestoreDownload(database, gzipSha, unpacked.ActualSha, downloaded, reused);
    }

    /// <summary>Tells the cloud this device is done with the restore.</summary>
    public async Task<RestoreCompletion> CompleteAsync(RestoreManifest manifest, CancellationToken ct = default)
    {
        // Both the file's and the unpacked database's hash are sent.
        var request = new Dictionary<string, string?> { ["sha256"] = manifest.FileSha256, ["database_sha256"] = manifest.DatabaseSha256 };
        // The restore id is escaped because it comes from the server and goes into the URL path.
        var body = Require(await api.PostAsync($"sync/restores/{Uri.EscapeDataString(manifest.RestoreId)}/complete", JsonSerializer.SerializeToUtf8Bytes(request), Bearer(), ct).ConfigureAwait(false));
        return RestoreCompletion.Parse(body);
    }

    // ------------------------------------------------------------------ parts

    public static string PartPath(string folder, int n)
        => Path.Combine(folder, "part-" + n.ToString("000000", System.Globalization.CultureInfo.InvariantCulture) + ".bin");

    private async Task DownloadPartAsync(RestoreManifest manifest, RestorePart part, string path, CancellationToken ct)
    {
        // The loop has no upper bound in its header. It ends only by returning a verified part, or
        // by throwing on an HTTP failure or after PartAttempts bad downloads.
        for (var attempt = 1; ; attempt++)
        {
            var (response, bytes, headers) = await api.GetBytesAsync(
                $"sync/restores/{Uri.EscapeDataString(manifest.RestoreId)}/parts/{part.N}",
                Bearer(), PartTimeout, ct).ConfigureAwait(false);
            // An HTTP failure is thrown at once and is not retried here. Only checksum mismatches
            // use up attempts.
            if (!response.IsSuccess || bytes is null)
            {
                throw Failure(response);
            }

            var actual = Convert.ToHexStringLower(SHA256.HashData(bytes));
            // The header hash is trimmed and lowercased so it compares with the lowercase hex from
            // Convert.ToHexStringLower.
            var declared = headers.TryGetValue("X-Part-Sha256", out var h) ? h.Trim().ToLowerInvariant() : null;
            // The size and hash must match the manifest, and a declared header hash, when present,
            // must match too; otherwise the part is downloaded again.
            if (bytes.Length == part.Bytes && actual == part.Sha256 && (declared is null || declared == actual))
            {
                // The part is written under a temporary name and then moved into place. An
                // interrupted write leaves only the .tmp file, which the reuse check in
                // DownloadAsync never looks at.
                var temporary = path + ".tmp";
                await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
                File.Move(temporary, path, overwrite: true);
                return;
            }
            // With the default PartAttempts of 3, a part is fetched at most three times. A value
            // of 1 or less still allows exactly one download.
            if (attempt >= PartAttempts)
            {
                throw new CloudRestoreException(
                    "restore.part_corrupt",
                    $"Part {part.N + 1} of {manifest.Parts.Count} arrived damaged {attempt} times. Check the internet connection and try again.",
                    Transient: true);
            }
        }
    }

    /// <summary>
    /// Appends the parts into <paramref name="target"/> and returns the SHA-256 of what was written.
    /// </summary>
    private static string Assemble(RestoreManifest manifest, string folder, string target)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        // A 1 MiB buffer is reused across all parts. The hash and the output see the same bytes in
        // the same order, so the hash describes exactly what was written.
        var buffer = new byte[1 << 20];
        // The parts are in manifest order — checked contiguous in DownloadAsync — which is what makes
        // appending them produce the file the cloud split.
        foreach (var part in manifest.Parts)
        {
            using var input = File.OpenRead(PartPath(folder, part.N));
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
            }
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>Unpacks the gzip and measures what came out as it writes it.</summary>
    private static (string Sha, long Bytes) Decompress(string gzip, string target)
    {
        using var input = File.OpenRead(gzip);
        using var gunzip = new GZipStream(input, CompressionMode.Decompress);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long bytes = 0;
        // The output is closed inside this block, before the hash is read, so the database file is
        // complete on disk when the method returns.
        using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[1 << 20];
            int read;
            while ((read = gunzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
                bytes += read;
            }
        }
        return (Convert.ToHexStringLower(sha.GetHashAndReset()), bytes);
    }

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    // ------------------------------------------------------------------ envelope helpers

    private string Bearer()
    {
        var device = credentials.Load();
        // The token is read on every call, not cached, so each request uses whatever the
        // credential store currently holds. No token is reported as not enrolled.
        return device?.Token is { } token
            ? token
            : throw new CloudRestoreException("restore.not_enrolled", "This PC has not joined QuavaRix Cloud yet.", Transient: true);
    }

    private static JsonElement Require(ApiResponse response)
    {
        if (!response.IsSuccess)
        {
            throw Failure(response);
        }
        return response.Body;
    }

    private static CloudRestoreException Failure(ApiResponse response)
    {
        // When the response carries no error body, a code is made from the status. For example,
        // 503 gives "http.503".
        var error = response.Error ?? new ApiError(
            "http." + response.Status.ToString(System.Globalization.CultureInfo.InvariantCulture),
            $"QuavaRix Cloud answered HTTP {response.Status}.",
            null, null);
        // "restore.mirror_behind" counts as transient even when the HTTP status says otherwise,
        // because the cloud catches up later.
        return new CloudRestoreException(error.Code, error.Message, response.IsTransient || error.Code == "restore.mirror_behind", response.Status);
    }

    private static void TryDelete(string path)
    {
        // Only IO and access errors are swallowed. A file that cannot be removed is left for the
        // next run's size and hash check.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
