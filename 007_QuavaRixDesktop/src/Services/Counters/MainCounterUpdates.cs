using System.Text.Json;
using QuavaRix.Counters.Host;
using QuavaRix.Update;
using QuavaRix.Update.Signing;

namespace QuavaRix.Desktop.Services.Counters;

/// <summary>
/// The main counter's side of a till update: the releases this PC's updater installed and kept for the tills
/// (<see cref="UpdatePaths.Installed"/>: a signed statement and notes per version, beside its setup), served
/// to a till that asks for its main counter's version.
/// </summary>
public sealed class MainCounterUpdates(UpdatePaths paths) : IMainCounterUpdates
{
    public MainCounterRelease? Find(string? version)
    {
        // No version named: the newest kept release.
        version ??= Directory.Exists(paths.Installed)
            ? Directory.EnumerateFiles(paths.Installed, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(ReleaseStatement.IsVersion)
                .OrderDescending(Comparer<string?>.Create((a, b) => ReleaseStatement.CompareVersions(a!, b!)))
                .FirstOrDefault()
            : null;
        if (!Usable(version)) return null;

        var statement = paths.InstalledRelease(version!);
        var setup = new FileInfo(paths.InstalledSetup(version!));
        if (!File.Exists(statement) || !setup.Exists) return null;
        try
        {
            var kept = JsonSerializer.Deserialize(File.ReadAllText(statement), UpdateJson.Default.InstalledRelease);
            if (kept is null) return null;
            return new MainCounterRelease(version!,
                JsonSerializer.Serialize(kept.Release, UpdateJson.Default.SignedRelease), kept.Notes, setup.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public Stream OpenSetup(string version)
    {
        if (!Usable(version)) throw new FileNotFoundException("No such release is kept on this PC.", version);
        return new FileStream(paths.InstalledSetup(version), FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>A version names a file, so it may hold no path characters.</summary>
    private static bool Usable(string? version) =>
        !string.IsNullOrWhiteSpace(version) && version.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !version.Contains("..");
}
