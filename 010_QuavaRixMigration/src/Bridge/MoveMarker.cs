using System.Globalization;
using System.Text.Json;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Legacy;
using QuavaRix.Migration.Reconciliation;

namespace QuavaRix.Migration.Bridge;

/// <summary>
/// The record of a move into PostgreSQL that has started and not yet been tidied up: where it
/// stands (<see cref="Stage"/>: preparing, ready, recorded), the source's hash and fingerprint
/// taken before anything was built, and the verified safety copies. It lives beside the scratch
/// copy in the data folder, so the next start resumes the move instead of starting another.
/// </summary>
public sealed record MoveMarker(
    int Format,
    string Kind,
    string LegacyPath,
    string LegacySha256,
    long LegacyBytes,
    string Target,
    string Scratch,
    string Stage,
    string? ScratchKey,
    string StartedAt,
    string? BackupZip,
    string? BackupCopy,
    string? BackupSha256,
    long SourceUserVersion,
    string Integrity,
    IReadOnlyDictionary<string, string> FiguresBefore,
    IReadOnlyList<TableDigest.Result> DigestsBefore,
    IReadOnlyList<HealthFinding> Findings,
    LegacyUpgradeOutcome? Upgrade,
    IReadOnlyList<TableDigest.Result>? ExpectedDigests,
    IReadOnlyDictionary<string, string>? ExpectedFigures,
    MultiCounterLayout? LayoutBefore,
    string? ReportFile)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Last numbers per table in the source, read before the move.</summary>
    public IReadOnlyDictionary<string, string>? LastNumbersBefore { get; init; }

    /// <summary>Where a move keeps its marker and scratch copy.</summary>
    public static string Folder(LegacyPaths paths) => Path.Combine(paths.DataFolder, "v2", "moving");

    public static string FileOf(LegacyPaths paths) => Path.Combine(Folder(paths), "move.json");

    /// <summary>The marker, or null when there is none or it cannot be read.</summary>
    public static MoveMarker? Read(LegacyPaths paths)
    {
        try
        {
            var file = FileOf(paths);
            return File.Exists(file) ? JsonSerializer.Deserialize<MoveMarker>(File.ReadAllText(file), Json) : null;
        }
        catch (Exception refusal) when (refusal is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Replaces the marker atomically, so a kill mid-write leaves the previous one.</summary>
    public void Write(LegacyPaths paths)
    {
        var file = FileOf(paths);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var staged = file + ".tmp";
        using (var stream = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, this, Json);
            stream.Flush(flushToDisk: true);
        }

        File.Move(staged, file, overwrite: true);
    }

    public static void Delete(LegacyPaths paths) => File.Delete(FileOf(paths));

    /// <summary>The source as it was captured before the move.</summary>
    public DatabaseState Before() => new(LegacyPath, SourceUserVersion, Integrity, DigestsBefore,
        new FinancialSnapshot(FiguresBefore.ToDictionary(f => f.Key, f => decimal.Parse(f.Value, CultureInfo.InvariantCulture), StringComparer.Ordinal)),
        Findings);
}
