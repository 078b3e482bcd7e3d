using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Backup;

/// <summary>
/// The persisted outcome of the last backup — what the footer shows and what survives a
/// restart. Legacy kept this in local_settings ("LastBackupAt" / "LastBackupStatus").
///
/// Timestamps are DateTime?, not string: legacy's "null" LITERAL bug is unrepresentable at
/// the type level. Status is still the legacy string contract ("OK" / "FAIL: …" / "Never").
/// </summary>
public sealed record BackupStatus(DateTime? LastBackupAt, string Status, DateTime? LastFailureAt = null, DateTime? NextRetryAt = null)
{
    public static readonly BackupStatus Never = new(null, "Never");

    /// <summary>
    /// Only the exact "OK" is renamed; failure text and "Never" pass through unchanged.
    /// </summary>
    public string DisplayStatus => Status == "OK" ? "SUCCESS" : Status;

    /// <summary>legacy txtLastBackup text: formatted local time, or the em-dash.</summary>
    public string LastBackupText => LastBackupAt?.ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// A success clears any failure time and retry time by building a fresh record rather than
    /// copying.
    /// </summary>
    public BackupStatus Succeeded(DateTime now) => new(now, "OK");

    /// <summary>
    /// Keeps the last success time, so the footer still shows when the last good backup happened.
    /// </summary>
    public BackupStatus Failed(string detail) => this with { Status = "FAIL: " + detail };

    /// <summary>
    /// Records when the failure happened and clears any pending retry time.
    /// </summary>
    public BackupStatus Failed(string detail, DateTime at) => this with
    {
        Status = "FAIL: " + detail,
        LastFailureAt = at,
        NextRetryAt = null,
    };

    /// <summary>
    /// Ordinal prefix match, so "FAIL: disk full" counts as failed while "Never" and "OK" do not.
    /// </summary>
    public bool IsFailed => Status.StartsWith("FAIL", StringComparison.Ordinal);

    /// <summary>
    /// Build from the legacy string-typed row (local_settings values), garbage-tolerant:
    /// an unparsable time reads as none, a missing status as "Never".
    /// </summary>
    public static BackupStatus FromLegacy(string? lastBackupAt, string? lastBackupStatus) =>
        new(LegacyDates.TryParse(lastBackupAt), lastBackupStatus ?? "Never");
}
