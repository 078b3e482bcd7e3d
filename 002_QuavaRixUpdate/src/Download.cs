using QuavaRix.Update.Signing;

namespace QuavaRix.Update;

/// <summary>The outcome of one download attempt, as far as the rest of the update needs to know.</summary>
/// <param name="Outcome">What happened.</param>
/// <param name="Received">How many bytes are on disk: the verified total after a <see cref="DownloadOutcome.Verified"/> result, the partial's size otherwise.</param>
/// <param name="StagedPath">Where the verified installer now lives; <c>null</c> unless the outcome is <see cref="DownloadOutcome.Verified"/>.</param>
/// <param name="Detail">Why the outcome happened, for the log.</param>
public sealed record DownloadResult(
    DownloadOutcome Outcome,
    long Received,
    string? StagedPath = null,
    string? Detail = null);

/// <summary>
/// Gets a release's installer onto the PC without ever running an unverified byte (38.3).
///
/// The signed release names the file, its size and its SHA-256; the channel only supplies a URL for the
/// name. So the bytes accumulate in <c>Downloads\version.part</c>, and only a file whose size and hash
/// match the signature is renamed into the staging directory. A size/hash disagreement deletes the
/// partial, so the next attempt is a clean full download rather than a resume that could never succeed.
///
/// Downloading never touches the installed program or the live database, so it is not wrapped in the
/// maintenance lock: a customer can keep selling while the new version arrives.
/// </summary>
public sealed partial class ReleaseDownloader
{
    private const int BufferSize = 65536;

    private readonly IReleaseChannel _channel;
    private readonly IDiskSpace _disk;
    private readonly IUpdateClock _clock;
    private readonly UpdatePaths _paths;
    private readonly UpdateOptions _options;
    private readonly IUpdateLog _log;

    /// <summary>Creates a downloader over its <see cref="UpdateEnvironment"/> collaborators.</summary>
    public ReleaseDownloader(
        IReleaseChannel channel,
        IDiskSpace disk,
        IUpdateClock clock,
        UpdatePaths paths,
        UpdateOptions options,
        IUpdateLog log)
    {
        _channel = channel;
        _disk = disk;
        _clock = clock;
        _paths = paths;
        _options = options;
        _log = log;
    }

    /// <summary>Where a version's bytes accumulate until the transfer and the hash check both complete.</summary>
    public string PartPath(string version) => Path.Combine(_paths.Downloads, version + ".part");

    /// <summary>Where a verified installer waits for <c>apply</c>: its own directory under <see cref="UpdatePaths.Staged"/>.</summary>
    public string StagedPath(SignedRelease release) => Path.Combine(_paths.Staged, release.Version, release.FileName);

    /// <summary>
    /// Downloads <paramref name="release"/> from <paramref name="url"/>, resuming a partial left by an earlier
    /// attempt, and stages it once its size and SHA-256 match the signed release (38.3).
    /// </summary>
    /// <param name="busy">
    /// Asked during the transfer: once it reports that a till has the authority, the transfer pauses and the
    /// result is <see cref="DownloadOutcome.Deferred"/>.
    /// </param>
    public async Task<DownloadResult> DownloadAsync(
        SignedRelease release,
        string url,
        Func<bool> busy,
        Action<long> progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.Downloads);

        var part = PartPath(release.Version);
        // A partial longer than the release or a reparse point counts as zero and is deleted, so
        // the space check and the resume both start from an empty file.
        var have = PartLength(part, release.Size);
        var free = _disk.FreeBytes(_paths.Root);
        // Resuming needs only the bytes still missing plus the margin: a 120 MB release with 80 MB
        // already in the partial asks for 40 MB plus FreeSpaceMargin.
        var needed = release.Size - have + _options.FreeSpaceMargin;
        if (free < needed)
        {
            _log.Info($"Not enough free space for QuavaRix {release.Version}: {Mb(free)} MB free, {Mb(needed)} MB needed.");
            return new DownloadResult(DownloadOutcome.DiskFull, have,
                Detail: $"{Mb(free)} MB free, {Mb(needed)} MB needed");
        }

        // A partial already at full size skips the transfer and goes straight to the size and hash
        // check.
        if (have < release.Size)
        {
            var fetched = await FetchAsync(release, url, part, have, busy, progress, cancellationToken).ConfigureAwait(false);
            // A non-null result means the transfer stopped early, as deferred, failed or
            // cancelled, and the partial stays for the next attempt without being verified.
            if (fetched is not null)
            {
                return fetched;
            }
        }

        // Verify also runs after a fully resumed transfer, so bytes from an earlier run are
        // checked against the signature like new ones.
        return Verify(release, part);
    }

    private DownloadResult Verify(SignedRelease release, string part)
    {
        // The size is checked alongside the hash so the log can report a truncated or overlong
        // file in bytes rather than only as a differing hash.
        var size = new FileInfo(part).Length;
        var hash = Sha256Of(part);
        if (size != release.Size || !string.Equals(hash, release.Sha256, StringComparison.Ordinal))
        {
            // The file does not match the signed release, so a later attempt must start clean rather than
            // appending to it.
            DeleteQuietly(part);
            var detail = size != release.Size
                ? $"the file is {size} bytes, the signed release {release.Size}"
                : $"SHA-256 {hash}, the signed release {release.Sha256}";
            _log.Info($"QuavaRix {release.Version} does not match its signature: {detail}. Deleted.");
            // Received is zero because the partial has just been deleted.
            return new DownloadResult(DownloadOutcome.HashMismatch, 0, Detail: detail);
        }

        var staged = StagedPath(release);
        // Each version has its own staging directory, so staging one release cannot overwrite
        // another's installer.
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        // Overwrite lets a re-download of the same version replace an earlier staged copy instead
        // of throwing.
        File.Move(part, staged, overwrite: true);
        _log.Info($"QuavaRix {release.Version} downloaded and verified (SHA-256 {hash[..12]}…).");
        return new DownloadResult(DownloadOutcome.Verified, size, staged);
    }

    /// <summary>
    /// The reusable length of the partial at <paramref name="part"/>: zero when there is none, when it is
    /// longer than the release, or when it is a reparse point. A partial that turns out to be unusable is
    /// deleted rather than left to fail every run.
    /// </summary>
    public static long PartLength(string part, long size)
    {
        try
        {
            var info = new FileInfo(part);
            if (!info.Exists)
            {
                return 0;
            }

            // A reparse point could send appended bytes to some other file, so it is never
            // resumed.
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.Length > size)
            {
                DeleteQuietly(part);
                return 0;
            }

            return info.Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A partial that cannot be inspected is treated as absent, and the download starts
            // from zero.
            return 0;
        }
    }

    /// <summary>The lower-case hex SHA-256 of a file — the form the signed release records it in.</summary>
    public static string Sha256Of(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Lower-case hex is needed because Verify compares against the signed hash ordinally, so
        // an upper-case digest would never match.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Any failure to delete is ignored, because the next PartLength or Verify checks the file
    /// again.
    /// </summary>
    internal static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// This rounds down, so a shortfall under one MB can be logged as equal free and needed
    /// figures.
    /// </summary>
    private static long Mb(long bytes) => bytes / (1024 * 1024);
}
