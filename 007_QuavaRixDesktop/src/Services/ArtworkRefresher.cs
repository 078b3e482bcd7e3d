using System.IO;
using System.Text.Json;
using QuavaRix.Desktop.Startup;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Pulls the launch-screen pictures for the next launch and never shows one itself.
/// </summary>
public sealed class ArtworkRefresher
{
    /// <summary>The timeout for each picture download.</summary>
    public static readonly TimeSpan ImageTimeout = TimeSpan.FromSeconds(30);

    private readonly LicenceApiClient api;
    private readonly Func<ArtworkScreen, string> folder;
    private readonly string manifestFile;

    public ArtworkRefresher(LicenceApiClient api, Func<ArtworkScreen, string> folder, string manifestFile)
    {
        this.api = api;
        this.folder = folder;
        this.manifestFile = manifestFile;
    }

    /// <summary>Checks the portal's manifest and downloads what is missing. One small request in the happy
    /// case (manifest version unchanged → nothing else happens); expected failures are swallowed —
    /// the screens simply keep the pictures they already have.</summary>
    /// <returns>How many new pictures arrived (0 when up to date or unreachable).</returns>
    public async Task<int> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // ConfigureAwait(false): nothing after these awaits touches the UI.
            ApiResult<SplashManifest> response = await api.GetSplashAsync(ct).ConfigureAwait(false);
            if (!response.IsOk)
            {
                return 0; // down or unreachable: nothing to refresh this session
            }

            SplashManifest manifest = response.Value;

            // A manifest with no version is always re-synced.
            if (manifest.Version is not null && ReadManifestVersion() == manifest.Version)
            {
                return 0; // portal changed nothing since last time: no downloads
            }

            int downloaded = 0;
            downloaded += await SyncAsync(ArtworkScreen.Splash, manifest.Splashes, ct).ConfigureAwait(false);
            downloaded += await SyncAsync(ArtworkScreen.Login, manifest.Logins, ct).ConfigureAwait(false);
            if (manifest.Version is not null)
            {
                // The stamp is written only after both screens synced, so an interrupted sync
                // retries next launch.
                WriteManifestVersion(manifest.Version);
            }

            // Success is logged only when something changed.
            if (downloaded > 0)
            {
                AppLog.Info($"Artwork refreshed: {downloaded} new picture(s) for the next launch.");
            }

            return downloaded;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns 0 without logging.
            return 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                              System.Net.Http.HttpRequestException or InvalidOperationException)
        {
            AppLog.Warn($"Artwork refresh skipped ({exception.GetType().Name}: {exception.Message}).");
            return 0; // artwork is never worth a failure — screens fall back to the built-in look
        }
    }

    private async Task<int> SyncAsync(ArtworkScreen screen, IReadOnlyList<SplashArtwork> items, CancellationToken ct)
    {
        string dir = folder(screen);
        // Created even for an empty list so the delete loop below has a folder to scan.
        Directory.CreateDirectory(dir);

        // An empty list empties the folder.
        if (items.Count == 0)
        {
            foreach (string stale in Directory.GetFiles(dir))
            {
                TryDelete(stale);
            }

            return 0;
        }

        HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);
        int downloaded = 0;
        foreach (SplashArtwork item in items)
        {
            string name = item.CacheFileName;
            // Only http and https absolute URLs pass; file or other schemes are skipped.
            if (!IsSafeFileName(name) || !Uri.TryCreate(item.Url, UriKind.Absolute, out Uri? uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                continue; // a malformed entry is skipped, never allowed to escape the folder
            }

            // Added before the existence check so an already downloaded file is not deleted by the
            // sweep below.
            keep.Add(name);
            string target = Path.Combine(dir, name);
            if (File.Exists(target))
            {
                continue; // present means already downloaded
            }

            // Downloads land in a .part file first; a failed or empty download never leaves a file
            // under the final name.
            string part = target + ".part";
            try
            {
                long bytes;
                // The stream is closed before the move, which cannot rename a file still open.
                await using (FileStream stream = File.Create(part))
                {
                    ApiResult<long> result = await api.DownloadFileAsync(uri, stream, ImageTimeout, ct).ConfigureAwait(false);
                    // A failed result and a zero-byte body are both treated as nothing downloaded.
                    bytes = result.IsOk ? result.Value : 0;
                }

                if (bytes <= 0)
                {
                    TryDelete(part);
                    continue;
                }

                // Overwrite covers a target written between the existence check and here.
                File.Move(part, target, overwrite: true); // the rename is the commit: never a torn file
                downloaded++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                  System.Net.Http.HttpRequestException)
            {
                TryDelete(part);
            }
        }

        // Anything in the folder the portal no longer lists goes, leftover .part files included.
        foreach (string existing in Directory.GetFiles(dir))
        {
            // Names compared ignoring case, matching how the keep set was filled.
            if (!keep.Contains(Path.GetFileName(existing)))
            {
                TryDelete(existing);
            }
        }

        return downloaded;
    }

    /// <summary>Only plain .webp names may ever reach the filesystem — a hostile or mangled
    /// manifest value must not be able to write outside the folder.</summary>
    internal static bool IsSafeFileName(string name)
    {
        // Length 6 to 120 with a .webp ending, e.g. "a.webp" is the shortest; only letters,
        // digits, '-', '.', '_' so no separator or drive can appear.
        return name.Length is > 5 and <= 120 && name.EndsWith(".webp", StringComparison.Ordinal)
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            && !name.Contains("..", StringComparison.Ordinal);
    }

    private string? ReadManifestVersion()
    {
        try
        {
            // A missing file or missing "version" key both read as null, which forces a resync.
            return File.Exists(manifestFile)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifestFile))?.GetValueOrDefault("version")
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null; // unreadable stamp → just resync — a needless check, never an error
        }
    }

    private void WriteManifestVersion(string version)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(manifestFile)!);
            File.WriteAllText(manifestFile, JsonSerializer.Serialize(new Dictionary<string, string> { ["version"] = version }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unwritable state folder: the next launch simply checks again — the downloads still
            // landed.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be deleted now is retried on the next sync.
        }
    }
}
