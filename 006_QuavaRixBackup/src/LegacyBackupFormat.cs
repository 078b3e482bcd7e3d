using System.IO.Compression;

namespace QuavaRix.Backup;

/// <summary>
/// Reads and writes the zip file produced by "Create Backup", so a folder
/// of those remains restorable.
/// The zip holds a single SQLite database under the entry name
/// <see cref="EntryName"/>.
/// </summary>
public static class LegacyBackupFormat
{
    /// <summary>Entry name inside the zip, also how a lone file is recognised.</summary>
    public const string EntryName = "agripos.db";

    /// <summary>A usable copy weighs more than this; anything smaller is a failed dump.</summary>
    public const long MinimumZipBytes = 100;

    /// <summary>
    /// The 16-byte SQLite header, including its closing NUL byte.
    /// </summary>
    private static readonly byte[] SqliteMagic =
        "SQLite format 3\0"u8.ToArray();

    /// <summary>
    /// Writes <paramref name="databaseFile"/> into <paramref name="zipPath"/>,
    /// via a partial file that is only renamed once it passes the size check.
    /// </summary>
    public static void CreateZip(string databaseFile, string zipPath)
    {
        var partial = zipPath + ".part";
        File.Delete(partial);
        using (var archive = ZipFile.Open(partial, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(databaseFile, EntryName, CompressionLevel.Optimal);
        }
        // An archive under 100 bytes is deleted and never renamed, so an existing backup at
        // zipPath is kept.
        if (new FileInfo(partial).Length < MinimumZipBytes)
        {
            File.Delete(partial);
            throw new IOException("The backup file came out too small; nothing was saved.");
        }
        File.Move(partial, zipPath, overwrite: true);
    }

    public static bool LooksLikeSqlite(ReadOnlySpan<byte> header) =>
        header.Length >= SqliteMagic.Length
        && header[..SqliteMagic.Length].SequenceEqual(SqliteMagic);

    public static bool LooksLikeSqlite(string path)
    {
        Span<byte> header = stackalloc byte[16];
        // Shared read, write and delete let the header be read while the database is open
        // elsewhere.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than 16 bytes reads short and is treated as not SQLite rather than
        // throwing.
        return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false)
            == header.Length
            && LooksLikeSqlite(header);
    }

    /// <summary>
    /// Extracts the database from a zip backup into
    /// <paramref name="destinationFile"/>, via a partial file verified as a
    /// SQLite file. Returns a reason when it cannot.
    /// </summary>
    public static string? TryExtractDatabase(string zipPath, string destinationFile)
    {
        if (!File.Exists(zipPath)) return "Backup file not found:\n" + zipPath;
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // An entry at the root named exactly agripos.db wins; otherwise the first entry of
            // that name in any folder is used.
            var entry = archive.Entries.FirstOrDefault(e =>
                    e.FullName.Equals(EntryName, StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.FirstOrDefault(e =>
                    e.Name.Equals(EntryName, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return "This file is not an QuavaRix backup: it has no agripos.db inside.";

            var partial = destinationFile + ".part";
            // Overwrite replaces a partial file left from an earlier failed extraction.
            entry.ExtractToFile(partial, overwrite: true);
            if (!LooksLikeSqlite(partial))
            {
                File.Delete(partial);
                return "The backup is damaged: the database inside is not a valid SQLite file.";
            }
            // The destination is replaced only after the extracted file has the SQLite header.
            File.Move(partial, destinationFile, overwrite: true);
            return null;
        }
        catch (InvalidDataException)
        {
            return "The backup file is damaged and cannot be opened as a zip.";
        }
    }

    /// <summary>
    /// The name the app gives a backup of <paramref name="localTime"/>, so a
    /// folder of manual copies sorts the way the shop thinks of them;
    /// <paramref name="tag"/> names a copy taken for some other reason than
    /// by hand.
    /// </summary>
    public static string FileName(DateTime localTime, string? tag = null) =>
        tag is null
            ? $"AgriPOS_{localTime:yyyyMMdd_HHmm}.zip"
            : $"AgriPOS_{tag}_{localTime:yyyyMMdd_HHmm}.zip";
}
