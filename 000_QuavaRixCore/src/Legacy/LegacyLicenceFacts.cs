namespace QuavaRix.Legacy;

/// <summary>The licence facts the 1.x program kept in its preferences; the token itself is in secure storage.</summary>
public sealed record LegacyLicenceFacts(
    long? CustomerId,
    string? LicenseKey,
    string? ShopName,
    string? MachineId,
    string? ExpiresAt,
    bool? IsTrial,
    string? SeenMaxDate,
    long? SeatLimit)
{
    public bool HasLicenseKey => !string.IsNullOrWhiteSpace(LicenseKey);
}
