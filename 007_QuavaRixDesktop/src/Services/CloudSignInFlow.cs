using System.Net.Http;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Licensing;
using QuavaRix.Sync;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The real <see cref="ICloudSignIn"/>: the seat API on the hosted server
/// → the licence gate → the cloud initial download, in that order.
/// </summary>
/// <remarks>
/// The seat is reserved before the licence is adopted, so a refusal from the seat cloud
/// leaves this PC as it was. <see cref="SignInAsync"/>, <see cref="ReserveAsync"/> and
/// <see cref="JoinAsync"/> are separate steps.
/// </remarks>
public sealed class CloudSignInFlow : ICloudSignIn
{
    private readonly AppDatabase _data;
    private readonly CloudSync _sync;
    private readonly LicenceGate _gate;
    private readonly IDeviceCredentialStore _credentials;
    private readonly CloudRestoreFlow? _restore;
    private readonly IMachineIdentity _machine;
    // Null where the container provides no counter store.
    private readonly CounterDeviceStore? _devices;

    public CloudSignInFlow(AppDatabase data, CloudSync sync, LicenceGate gate,
        IDeviceCredentialStore credentials, CloudRestoreFlow? restore,
        IMachineIdentity machine, CounterDeviceStore? devices = null)
    {
        _data = data;
        _sync = sync;
        _gate = gate;
        _credentials = credentials;
        _restore = restore;
        _machine = machine;
        _devices = devices;
    }

    /// <summary>
    /// A fresh client on every call, so each request picks up the transport settings CloudSync
    /// holds at that moment.
    /// </summary>
    private CloudSeatClient Client() => new(_sync.Api());

    /// <summary>Why this PC cannot be signed in to a cloud shop, else null.</summary>
    public string? CannotSignIn()
    {
        // Checked before the engine test, because _data.Database is only read once the database is
        // open.
        if (!_data.IsOpen)
        {
            return "This PC's database is not open yet. Restart QuavaRix and try again.";
        }
        // Engine first: a PC whose database is not on PostgreSQL cannot join,
        // however little it holds (thread 75).
        if (_data.Database.Engine != Data.DbEngineKind.PostgreSql)
        {
            return "Signing in to QuavaRix Cloud needs this PC's database on PostgreSQL. Update QuavaRix first.";
        }
        // A PC already in two-way sync may sign in again over its own data; otherwise any shop
        // data already here blocks the sign-in. With no restore flow, no data is assumed.
        if (!_data.Database.Read(Data.Replication.TwoWayState.IsOn) && (_restore?.HasShopData() ?? false))
        {
            return "This PC already has a shop's data. A shop is moved to QuavaRix Cloud from its own PC (Settings → About → Move to QuavaRix Cloud); sign in to a Cloud shop on a new PC, or on this one after its data is moved.";
        }
        return null;
    }

    /// <summary>Ask the hosted server for a cloud seat.</summary>
    public Task<CloudSeatResult<CloudSignInAnswer>> SignInAsync(
        string login, string username, string password, CancellationToken ct = default)
    {
        // This PC's identity. When the install has one already it is reused, so signing in
        // again from the same PC replaces the earlier record rather than leaving a second.
        var row = _data.Database.Read(static s => s.Scalar(
            "SELECT install_id FROM v2_device ORDER BY created_at ASC NULLS FIRST LIMIT 1"));
        // With no device row yet, a new id is made for this request only; nothing here stores it,
        // so a second attempt before the download sends a different one.
        var installId = (row as string) ?? Guid.NewGuid().ToString();

        // The till this PC used to be, if any, is named to the server as well.
        var former = _devices?.Load().FormerTill;

        // Empty tag or name is sent as null, so the server sees "no former till" rather than an
        // empty string.
        return Client().SignInAsync(
            new CloudSignInRequest(login, username, password, _machine.GetMachineId(),
                installId,
                Environment.MachineName,
                typeof(CloudSignInFlow).Assembly.GetName().Version?.ToString(3) ?? "2.0.0",
                string.IsNullOrEmpty(former?.Tag) ? null : former.Tag,
                string.IsNullOrEmpty(former?.Name) ? null : former.Name),
            ct);
    }

    /// <summary>Reserve one seat for the cloud till and take its licence.</summary>
    public Task<CloudSeatResult<SeatGrant>> ReserveAsync(
        string token, long? branch, CancellationToken ct = default) =>
        new CloudSeatClient(_sync.Api()).ReserveAsync(token, branch, ct);

    /// <summary>Give the reserved seat back.</summary>
    public Task<CloudSeatResult<string>> FreeAsync(
        string token, string deviceId, CancellationToken ct = default) =>
        new CloudSeatClient(_sync.Api()).FreeAsync(token, deviceId, ct);

    /// <summary>Adopt the granted licence, download the shop and switch the sync on.</summary>
    public async Task<string?> JoinAsync(SeatGrant grant, CancellationToken ct = default)
    {
        // The licence, seat, device and grant fields are read below without null checks, so the
        // grant must carry all of them.
        ArgumentNullException.ThrowIfNull(grant);

        // 1. The licence first: sync runs only on a licensed version. This is the licence
        //    the seat was served under — adopting it reserves no second seat.
        await _gate.AdoptCloudSeatAsync(new ActivationGrant(
            Token: grant.Licence.Token,
            CustomerId: grant.Licence.CustomerId,
            CustomerName: grant.Licence.CustomerName,
            ShopName: grant.Licence.ShopName,
            Product: grant.Licence.Product,
            ExpiresAt: grant.Licence.ExpiresAt,
            TokenExpiresAt: grant.Licence.TokenExpiresAt,
            IsTrial: grant.Licence.IsTrial,
            SeatLimit: grant.Licence.SeatLimit),
            grant.Licence.LicenceKey,
            grant.Licence.ShopName ?? grant.Device.TenantName ?? string.Empty,
            ct).ConfigureAwait(false);

        // 2. The data. A failure here is not fatal: it is reported to the caller and the
        //    sync is switched on all the same.
        var problem = await new CloudSeatClient(_sync.Api())
            .JoinAsync(_data.Database, _credentials, grant, ct).ConfigureAwait(false);

        // 3. The seat's branch is marked first, then this PC's sync is switched on.
        _data.Branches.Load(_data.Database);
        // Branches are loaded just before, so the seat's branch is looked up in the list the
        // download may have just written.
        _data.Branches.Choose(_data.Database, grant.Seat.Branch);
        // Not by the owner: this switch is set by the sign-in, not by the shop's own decision. It
        // throws if the engine was never started, because SetEnabled needs an open engine
        // database.
        _sync.SetEnabled(true, byOwner: false);

        // Null means success; any download problem still leaves the licence adopted and the sync
        // on, and is reported only as text.
        return problem is null
            ? null
            : "The shop could not be downloaded yet (" + problem.Message +
              "). QuavaRix downloads it by itself as soon as it can.";
    }
}
