using QuavaRix.Legacy;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavaRix.Migration.Bridge;

/// <summary>
/// What the migration leaves behind: which engine and database the shop
/// now runs on (DESIGN-TO-POSTGRESQL.md §4.1).
/// Format 1 — PostgreSQL is the shop's engine.
/// Raw `string?` properties, so a future format landing in this shared
/// contract cannot break this build.
/// </summary>
public sealed record DatabaseRecord
{
    public const int CurrentFormat = 1;

    public const string PostgreSqlEngine = "postgresql";

    [JsonPropertyName("format")]
    public int Format { get; init; } = CurrentFormat;

    /// <summary>
    /// The defaults apply when a field is absent from the JSON. An old or partial record therefore
    /// deserializes as format 1, engine postgresql, unless the fields say otherwise.
    /// </summary>
    [JsonPropertyName("engine")]
    public string? Engine { get; init; } = PostgreSqlEngine;

    [JsonPropertyName("database")]
    public string? Database { get; init; }

    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("moved_at")]
    public string? MovedAt { get; init; }

    [JsonPropertyName("legacy_path")]
    public string? LegacyPath { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Moved INTO Data/v2/ (`DatabaseRecord.FileOf`) — next to the
    /// app state it describes, off the administrator ACL in Data/, and where
    /// no plugin's `.sqlite` sweep looks (scenario 7's finding). A pre-move
    /// record still sits in Data/ root; nothing reads it as state, so the old
    /// copy is inert.</summary>
    public static string FileOf(LegacyPaths paths)
        => Path.Combine(paths.DataFolder, "v2", "database.json");

    public static DatabaseRecord? Read(LegacyPaths paths)
    {
        try
        {
            var file = FileOf(paths);
            // A missing file reads as null. Unreadable, locked or malformed JSON also reads as
            // null, so callers cannot tell "no record" apart from "bad record".
            return File.Exists(file)
                ? JsonSerializer.Deserialize<DatabaseRecord>(File.ReadAllText(file), Json)
                : null;
        }
        catch (Exception refusal)
            when (refusal is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the move had happened: there is a record, or — when the
    /// record itself was lost — the database file is gone from its old place
    /// while a <c>.pre-postgres-</c> copy of it survives. Neither means
    /// <b>the legacy trial</b>.
    /// </summary>
    public static bool Moved(LegacyPaths paths)
    {
        if (Read(paths) != null)
            return true;
        try
        {
            var prefix = Path.GetFileNameWithoutExtension(paths.DatabaseFile);
            // The fallback needs all three conditions: the live file is gone, the folder exists,
            // and at least one copy named like "shop.pre-postgres-*.sqlite" is present for a
            // database file "shop.sqlite".
            return !File.Exists(paths.DatabaseFile)
                && Directory.Exists(paths.DataFolder)
                && Directory.EnumerateFiles(
                    paths.DataFolder, prefix + ".pre-postgres-*" + Path.GetExtension(paths.DatabaseFile)).Any();
        }
        catch (Exception refusal) when (refusal is IOException or UnauthorizedAccessException)
        {
            // An I/O or permission failure while looking counts as "not moved". The record itself
            // was already absent at this point.
            return false;
        }
    }

    /// <summary>
    /// Whether a move had STARTED but not finished — its marker is still in
    /// place. Then the <b>pre-move file is not a trial copy at all</b>:
    /// it is the shop's database somewhere else (DESIGN-TO-POSTGRESQL.md
    /// §2.5). Presenting it as a fresh trial would invite deleting it.
    /// </summary>
    public static bool MoveInProgress(LegacyPaths paths)
        => File.Exists(MoveMarker.FileOf(paths));

    /// <summary>Replaces the file atomically: a kill mid-write leaves the
    /// old file (or none) — never a shortened one, which would read back
    /// as "unknown" and send the next run chasing a half-truth.</summary>
    public void Write(LegacyPaths paths)
    {
        var file = FileOf(paths);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // The staged name sits in the same directory as the target, so the move below is a rename
        // within one volume, not a copy.
        var staged = file + ".tmp";
        using (var stream = new FileStream(
                   staged, FileMode.Create, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, options: FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, this, Json);
            // Flushing to disk before the rename ensures that the bytes the new name points at are
            // already durable.
            stream.Flush(flushToDisk: true);
        }
        // Overwrite replaces any existing record in one step. A stale ".tmp" left by an earlier
        // kill is truncated by FileMode.Create on the next write.
        File.Move(staged, file, overwrite: true);
    }

    /// <summary>
    /// The record for `database`, stamped with the current time; format and
    /// engine keep their defaults.
    /// </summary>
    public static DatabaseRecord For(
        string database, string kind, string legacyPath, string appVersion)
        => new()
        {
            Database = database,
            Kind = kind,
            MovedAt = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
            LegacyPath = legacyPath,
            AppVersion = appVersion
        };
}
