using System.Text.Json;

namespace QuavaRix.Sync;

/// <summary>
/// The device and tenant the sync server issued a credential for.
/// </summary>
public sealed record EnrolledDevice(
    string DeviceId,
    string MachineId,
    string InstallId,
    string TenantId,
    string TenantName,
    bool TenantSyncEnabled,
    DateTimeOffset? CredentialExpiresAt,
    JsonElement? Licence,
    DateTimeOffset? ServerTime);
