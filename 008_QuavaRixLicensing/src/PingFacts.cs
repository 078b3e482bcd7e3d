namespace QuavaRix.Licensing;

/// <summary>
/// The facts the server's answer says, decoded from its wire form; the dates stay the server's own text.
/// </summary>
public sealed record PingFacts(
    string Status,
    bool? IsTrial,
    string? ExpiresAt,
    bool ExpiresAtPresent,
    int? SeatLimit,
    bool? BackupRequired,
    string? BackupStatus,
    int? DaysSinceBackup,
    string? ServerTimeText,
    int? OfflineGraceDays)
{
    /// <summary>The server's clock, parsed; <c>null</c> when the body carried no usable time.</summary>
    public DateTimeOffset? ServerTime => LicenceDates.TryParseInstant(ServerTimeText);
}
