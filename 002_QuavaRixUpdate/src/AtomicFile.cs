namespace QuavaRix.Update;

/// <summary>Writes a file all at once, so a crash or a power cut never leaves a half-written one
/// behind.</summary>
public static class AtomicFile
{
    /// <summary>Writes to a sibling temp file, flushes it to disk, and renames it into place. The
    /// rename is the commit: either the old file or the new one, never a bit of both.</summary>
    public static void WriteAllText(string path, string text)
    {
        // Assumes the path has a directory part. The temporary file has to sit next to the target
        // so the rename stays on one volume.
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        // A random name, so two writers do not share a temp file.
        var tmp = Path.Combine(dir, $"{Path.GetFileName(path)}.{Guid.NewGuid().ToString("N")[..8]}.tmp");
        // CreateNew throws instead of overwriting if the random name is already taken.
        using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
        {
            writer.Write(text);
            writer.Flush();
            // Writer flush moves the text into the stream. flushToDisk then pushes it to the
            // device before the rename can make it visible.
            stream.Flush(flushToDisk: true);
        }

        // Replaces any existing file. If this throws, the temporary file is left behind in the
        // directory.
        File.Move(tmp, path, overwrite: true);
    }
}
