namespace QuavaRix.Backup;

/// <summary>
/// A folder that cloud storage keeps in sync: whatever is saved there, the
/// client uploads to the cloud (OneDrive, Dropbox, Google Drive, iCloud, Box).
/// </summary>
/// <remarks>
/// First looks at the variables the desktop clients set, then at the folder
/// names in the path, and then at the attributes the cloud placeholders carry,
/// which also catches "Files On-Demand" folders whose path names no provider.
/// </remarks>
public static class SyncedFolders
{
    /// <summary>The same names OneDrive's own client carries in its environment.</summary>
    public static readonly IReadOnlyList<string> OneDriveVariables =
        ["OneDrive", "OneDriveConsumer", "OneDriveCommercial"];

    /// <summary>RecallOnDataAccess, Unpinned, Pinned, RecallOnOpen and Offline: placeholders of a files-on-demand folder.</summary>
    private const int CloudAttributes = 0x5C_1000;

    /// <param name="environment">Reads one environment variable; injectable for the tests.</param>
    /// <param name="attributes">Reads a folder's attributes; null when the folder does not exist. Injectable for the tests.</param>
    public static SyncedFolder? Detect(
        string path,
        Func<string, string?>? environment = null,
        Func<string, FileAttributes?>? attributes = null)
    {
        // A blank or whitespace path is never reported as synced.
        if (string.IsNullOrWhiteSpace(path)) return null;

        string full;
        try
        {
            // Trailing separators are trimmed so the whole-folder comparison in IsInside and the
            // walk up through parent folders both start from the same form of the path.
            full = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return null;                                      // a path the OS rejects: nothing to warn about
        }

        // The variables come first because they name the real sync root, even when it was renamed
        // or moved away from a name ProviderOf knows.
        environment ??= Environment.GetEnvironmentVariable;

        foreach (var key in OneDriveVariables)
        {
            var value = environment(key);
            if (string.IsNullOrEmpty(value)) continue;
            // The first variable that contains the path wins; empty or unset variables are
            // skipped.
            if (IsInside(full, value)) return new SyncedFolder("OneDrive", full);
        }

        // Every segment is checked, not only the last one, so a backups folder nested deep inside
        // a synced folder is still matched.
        var segments = full.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            var provider = ProviderOf(segment);
            if (provider is not null) return new SyncedFolder(provider, full);
        }

        attributes ??= ReadAttributes;
        // Walks from the folder itself up to the root; Path.GetDirectoryName returns null at the
        // root, which ends the loop.
        for (var folder = full; !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
        {
            var current = attributes(folder);
            // Any one of the cloud attribute bits is enough; a folder whose attributes cannot be
            // read is skipped, and the walk moves on to its parent.
            if (current is { } found && (found & (FileAttributes)CloudAttributes) != 0)
                return new SyncedFolder("cloud storage", full);
        }

        return null;
    }

    /// <summary>The provider a path segment names, or null when it is not one.</summary>
    internal static string? ProviderOf(string segment)
    {
        // A prefix match so that names like "OneDrive - Contoso" are caught; it also matches any
        // folder whose name merely begins with OneDrive.
        if (segment.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase))
            return "OneDrive";

        // "Dropbox (" covers the team form of the folder name, such as "Dropbox (Team)".
        if (segment.Equals("Dropbox", StringComparison.OrdinalIgnoreCase) ||
            segment.StartsWith("Dropbox (", StringComparison.OrdinalIgnoreCase))
            return "Dropbox";

        if (segment.Equals("Google Drive", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("My Drive", StringComparison.OrdinalIgnoreCase))
            return "Google Drive";

        if (segment.Equals("iCloudDrive", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("iCloud Drive", StringComparison.OrdinalIgnoreCase))
            return "iCloud Drive";

        // Only the exact names match, so a folder named "Boxes" is not taken for Box.
        return segment.Equals("Box", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("Box Sync", StringComparison.OrdinalIgnoreCase)
                ? "Box" :
                null;
    }

    /// <summary>
    /// Whether the path is the root or sits under it. The separator is kept in
    /// the comparison so a folder named "OneDrive-Backups" is not matched by an
    /// environment variable whose value is "OneDrive".
    /// </summary>
    private static bool IsInside(string full, string root)
    {
        try
        {
            // An unparseable variable value makes the path count as not inside it, and detection
            // goes on to the next check.
            var target = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(target, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>The attributes of a folder, or null when it could not be read - access denied, a path the OS rejects, or a folder that is not a folder.</summary>
    private static FileAttributes? ReadAttributes(string folder)
    {
        try
        {
            // A missing folder gives null rather than an exception, so the walk passes straight to
            // its parent.
            return Directory.Exists(folder) ? File.GetAttributes(folder) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
