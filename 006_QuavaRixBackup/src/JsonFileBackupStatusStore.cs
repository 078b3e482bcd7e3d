/*
 * Keeps the backup status in a JSON file. Load parses it through the tolerant legacy date parser
 * and falls back to Never when the file is missing, unreadable or malformed. Save writes every
 * date as an ISO string to a temporary file, then moves it over the target.
 */
using System.Text.Json;
using QuavaRix.Core;

namespace QuavaRix.Backup;

/// <summary>Persists the status as a small JSON file,
/// so it survives restarts without needing the database open.</summary>
public sealed class JsonFileBackupStatusStore(string path) : IBackupStatusStore
{
    /// <summary>
    /// Dates stay strings here so Load can reuse the legacy parser, where an unparsable value reads
    /// as null rather than throwing.
    /// </summary>
    private sealed record Stored(string? LastBackupAt, string? Status, string? LastFailureAt = null, string? NextRetryAt = null);

    public BackupStatus Load()
    {
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path));
            // A file holding the JSON literal null deserializes to null and yields Never, while a
            // missing Status becomes "Never" inside FromLegacy.
            return stored is null
                ? BackupStatus.Never
                : BackupStatus.FromLegacy(stored.LastBackupAt, stored.Status) with
                {
                    LastFailureAt = LegacyDates.TryParse(stored.LastFailureAt),
                    NextRetryAt = LegacyDates.TryParse(stored.NextRetryAt),
                };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return BackupStatus.Never;
        }
    }

    public void Save(BackupStatus status)
    {
        try
        {
            // GetFullPath resolves a bare file name against the working directory, so the
            // directory passed on is never empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var json = JsonSerializer.Serialize(new Stored(
                status.LastBackupAt is { } at ? LegacyDates.ToIso(at) : null,
                status.Status,
                status.LastFailureAt is { } failed ? LegacyDates.ToIso(failed) : null,
                status.NextRetryAt is { } retry ? LegacyDates.ToIso(retry) : null));
            // If this write fails, the previous status file is left untouched instead of
            // half-written.
            File.WriteAllText(path + ".tmp", json);
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Status is advisory; a write failure must not break a real backup.
        }
    }
}
