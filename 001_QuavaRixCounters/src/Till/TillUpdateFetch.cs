using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavaRix.Counters.Till;

/// <summary>What a till asks its main counter for so it can install the release without the internet.</summary>
public sealed record FetchedUpdate(string Version, string Path, string SignedReleaseJson, string Notes, long Size);

/// <summary>
/// The till's side of local update distribution: this moves the signed release description and the installer
/// across the LAN from the main counter, one piece at a time.
/// </summary>
public static class TillUpdateFetch
{
    /// <summary>The most bytes asked for in one piece.</summary>
    public const int ChunkBytes = 1024 * 1024;

    /// <summary>Re-downloading the same bytes when the till is interrupted costs one extra chunk, not the whole file.</summary>
    public static async Task<FetchedUpdate> FetchAsync(
        TillConnection connection, string version, string folder, IProgress<(long Received, long Total)>? progress = null,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var wait = timeout ?? LanProtocol.RequestTimeout;
        await using var channel = await TillChannel.OpenAsync(connection.Host, connection.Port,
            connection.Fingerprint, LanProtocol.ConnectTimeout, ct: ct).ConfigureAwait(false);

        JsonObject Pin(JsonObject extra)
        {
            extra["token"] = connection.Token; extra["machine_id"] = connection.MachineId; extra["version"] = version; return extra;
        }

        // Each request carries the token, machine id and version so that every piece is checked
        // against the same pairing and release.
        var offered = await channel.RequestAsync("update_release", Pin(new JsonObject()), wait, ct).ConfigureAwait(false);
        var size = offered.GetProperty("size").GetInt64();
        var release = offered.GetProperty("release").GetRawText();
        var notes = offered.TryGetProperty("notes", out var ns) ? ns.GetString() ?? string.Empty : string.Empty;
        var file = offered.GetProperty("release").TryGetProperty("file", out var fn) ? fn.GetString() : null;
        // The file name must be a bare name ending in .exe, so combining it with the folder cannot
        // leave that folder.
        if (size <= 0 || file is null || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The main counter's update description is not usable.");

        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, file);
        var part = target + ".part";
        // A leftover .part file is resumed from its current length. A file longer than the release
        // size cannot belong to it, so it is discarded.
        var have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > size) { File.Delete(part); have = 0; }

        // The installer keeps this scratch name until every piece has arrived.
        await using (var stream = new FileStream(part, have == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None))
        {
            // Pieces are requested from the current length, so the counter may send fewer than
            // ChunkBytes bytes and the loop simply asks again.
            while (have < size)
            {
                var piece = await channel.RequestAsync("update_chunk", Pin(new JsonObject { ["offset"] = have, ["length"] = ChunkBytes }), wait, ct).ConfigureAwait(false);
                // If the piece starts anywhere other than the requested offset, appending it would
                // corrupt the file, so the download stops.
                if (piece.GetProperty("offset").GetInt64() != have) throw new InvalidDataException("The main counter sent another piece than asked.");
                var bytes = Convert.FromBase64String(piece.GetProperty("data").GetString() ?? string.Empty);
                // An empty piece before reaching the size would repeat forever, so it is treated
                // as the end of the data.
                if (bytes.Length == 0) throw new InvalidDataException("The main counter's installer ended early.");
                await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                have += bytes.Length;
                progress?.Report((have, size));
            }
            // The bytes are flushed to disk before the rename, so a crash cannot leave a short
            // file under the final name.
            stream.Flush(true);
        }

        // The installer appears under its real name only once complete, and it replaces any
        // earlier copy.
        File.Move(part, target, overwrite: true);
        return new FetchedUpdate(version, target, release, notes, size);
    }
}
