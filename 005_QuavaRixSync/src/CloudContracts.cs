using QuavaRix.Data;
using QuavaRix.Data.Replication;

namespace QuavaRix.Sync;

public enum CloudPlanBanner
{
    None,
    DueSoon,
    Grace,
    BackToOffline,
}

#if SECOND_COPY // second copy of EnrolmentOutcome, built from DeviceEnrolment.cs
public enum EnrolmentOutcome
{
    Enrolled,
    NotMigrated,
    NotActivated,
    LicenceUnknown,
    LicenceNotValid,
    MachineNotActivated,
    LegacyTokenMismatch,
    LegacyTokenExpired,
    InvalidRequest,
    RateLimited,
    Unavailable,
    Refused,
}
#endif

public enum SubscriptionReadOutcome
{
    Read,
    NotActivated,
    LicenceUnknown,
    MachineNotActivated,
    TokenMismatch,
    InvalidRequest,
    RateLimited,
    Unavailable,
    Refused,
}

/// <summary>
/// Every call takes the device credential, so going back only works for an enrolled device.
/// </summary>
public interface ICloudBackApi
{
    Task<CloudSeatResult<GoingBackState>> StartAsync(DeviceCredential credential, string password, long mainWriter, long branch, CancellationToken ct = default);

    Task<CloudSeatResult<GoingBackState>> StatusAsync(DeviceCredential credential, CancellationToken ct = default);

    Task<CloudSeatResult<GoingBackState>> FinishAsync(DeviceCredential credential, long mainWriter, CancellationToken ct = default);
}

public interface ICloudMoveApi
{
    Task<CloudSeatResult<MoveTicket>> StartAsync(MoveStartRequest request, CancellationToken ct = default);

    Task<CloudSeatResult<MoveCloudState>> StatusAsync(MoveTicket ticket, CancellationToken ct = default);

    /// <summary>
    /// The offset and the total size let an upload resume part-way; the SHA-256 hash is sent with
    /// each piece.
    /// </summary>
    Task<CloudSeatResult<MoveCloudState>> UploadAsync(MoveTicket ticket, long offset, byte[] piece, long size, string sha256, CancellationToken ct = default);

    Task<CloudSeatResult<MoveCloudState>> VerifyAsync(MoveTicket ticket, CancellationToken ct = default);

    Task<CloudSeatResult<SeatGrant>> SwitchAsync(MoveTicket ticket, CancellationToken ct = default);

    Task<CloudSeatResult<MoveCloudState>> CancelAsync(MoveTicket ticket, CancellationToken ct = default);

    Task<CloudSeatResult<string>> SendCredentialsAsync(AgroDatabase db, DeviceCredential credential, CancellationToken ct = default);

    Task<CloudSeatResult<MasterCopy>> DownloadAsync(DeviceCredential credential, CancellationToken ct = default);
}

#if SECOND_COPY // second copy of IDeviceCredentialStore, built from DeviceCredential.cs
/// <summary>
/// Load returns null when no credential is stored; Clear drops it so the device counts as not
/// enrolled.
/// </summary>
public interface IDeviceCredentialStore
{
    DeviceCredential? Load();

    void Save(DeviceCredential credential);

    void Clear();
}
#endif

public interface IGoingBackHost
{
    Task SyncRoundAsync(CancellationToken ct);

    Task<string> OfflineLicenceAsync(string offlineKey, CancellationToken ct);

    void BecameMainCounter(GoingBackPlan plan);
}

/// <summary>
/// Current may return null when the PC was never activated.
/// </summary>
public interface ILegacyActivationSource
{
    LegacyActivation? Current();
}

public interface IShopMoveHost
{
    string WorkFolder { get; }

    string Lineage { get; }

    string OfflineLicenceKey { get; }

    string DrawerName { get; }

    IDeviceCredentialStore Credentials { get; }

    Task<string> BackupAsync(CancellationToken ct);

    Task AdoptLicenceAsync(SeatGrant grant, CancellationToken ct);

    void OnCloud();
}
