using System.IO.Pipes;
using System.Text.Json;

namespace QuavaRix.Update.Pipe;

/// <summary>Who a client process is allowed to claim to be — decided from its image path,
/// so a caller of no importance is refused cheaply.</summary>
public static class PipeClientRules
{
    /// <summary>Only this install's own processes qualify: the launcher in the install
    /// root, the application or updater in a version folder under app, and the multi-counter
    /// forwarder whose forward-to file names this install folder. Nothing outside the
    /// install directory may claim any of this: a look-alike somewhere else on disk,
    /// or one under a near-miss path that happens to share the install directory's
    /// prefix, qualifies no more than an unknown name does. Equality after
    /// normalisation, never a string prefix.</summary>
    public static bool IsQuavaRix(string? imagePath, string? installDirectory, Func<string, string?> readFile)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || string.IsNullOrWhiteSpace(installDirectory)) return false;
        string image;
        string root;
        try
        {
            // GetFullPath collapses "." and ".." segments, so a path cannot reach the install root
            // through a detour.
            image = Path.GetFullPath(imagePath);
            // A trailing separator is removed so the root compares equal to Path.GetDirectoryName
            // of a file directly inside it.
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        // Directory of the image itself; compared whole, so "C:\QuavaRix2" never matches a root of
        // "C:\QuavaRix".
        var folder = Path.GetDirectoryName(image) ?? "";
        var name = Path.GetFileName(image);
        // OrdinalIgnoreCase: this is invariant Windows identity, not display text — a setup
        // path differing only in case names the same binary, and resolving it a different way
        // depending on the client's locale would be strictly worse.
        if (name.Equals("FenreLiaQuavaRix.exe", StringComparison.OrdinalIgnoreCase)
            && folder.Equals(root, StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.Equals("QuavaRix.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("QuavaRixUpdate.exe", StringComparison.OrdinalIgnoreCase))
        {
            // For app\<version>\QuavaRix.exe this is the app folder; the version folder's own name
            // is not checked.
            var shell = Path.GetDirectoryName(folder);
            // The last clause can only fail for a path ending in a separator; a file placed
            // directly in app has shell equal to the root, not app, and fails the middle test.
            return shell is not null
                && shell.Equals(Path.Combine(root, "app"), StringComparison.OrdinalIgnoreCase)
                && !folder.Equals(shell, StringComparison.OrdinalIgnoreCase);
        }
        if (name.Equals("QuavaRixMultiCounter.exe", StringComparison.OrdinalIgnoreCase))
        {
            // The BOM is trimmed because a file saved with one would otherwise never match; a
            // missing or unreadable file is taken as null and refused.
            var text = readFile(Path.Combine(folder, "forward-to"))?.Trim().Trim('\uFEFF');
            // The forwarder must itself sit in the install root or a folder beneath it; each
            // ancestor is compared whole, never by string prefix.
            string? under = folder;
            while (under is not null && !under.Equals(root, StringComparison.OrdinalIgnoreCase))
                under = Path.GetDirectoryName(under);
            return under is not null
                && !string.IsNullOrEmpty(text)
                && Path.TrimEndingDirectorySeparator(text).Equals(root, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
}

/// <summary>Four-byte little-endian length, then UTF-8 JSON. The framing is the part that
/// is actually hostile: the limit is enforced before anything is allocated or parsed.</summary>
public static class PipeFraming
{
    private const int MaxMessageBytes = 1024 * 1024;

    public static async Task WriteAsync<T>(Stream stream, T message, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, type);
        // The writer keeps the same ceiling as the reader, so a message this side sends is never
        // one the other side refuses.
        if (body.Length > MaxMessageBytes) throw new InvalidDataException("The message is too large.");
        var header = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T?> ReadAsync<T>(Stream stream, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        // Default comes back only when the stream ends cleanly before any header byte, which marks
        // the peer hanging up between messages.
        if (!await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false)) return default;
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header);
        // A zero or negative length is refused too: every valid message has a non-empty JSON body,
        // and a negative int would fail the allocation.
        if (length is <= 0 or > MaxMessageBytes) throw new InvalidDataException("The message length is out of range.");
        var body = new byte[length];
        if (!await ReadExactlyAsync(stream, body, cancellationToken).ConfigureAwait(false))
            throw new InvalidDataException("The message ended early.");
        return JsonSerializer.Deserialize(body, type);
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
            // End of stream part-way through a buffer is corruption; only zero bytes read counts
            // as a clean close.
            if (count == 0) return read == 0 ? false : throw new InvalidDataException("The message ended early.");
            read += count;
        }
        return true;
    }
}
