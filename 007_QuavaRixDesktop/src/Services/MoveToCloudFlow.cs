/*
 * Wires the shop's move to the cloud. Every Check, RunAsync and CancelAsync call builds a fresh
 * ShopMove over the open database, a cloud move client and a Host adapter, so this class holds no
 * move state between calls beyond its injected services. SignInAsync obtains the MoveTicket that
 * RunAsync and CancelAsync take. The nested Host answers the move's needs from this app: work
 * folder, licence store, device store, a backup before the move, adopting the cloud licence and
 * switching sync on.
 */
using QuavaRix.Migration;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Licensing;
using QuavaRix.Sync;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The desktop's side of "Move to QuavaRix Cloud" — the `ShopMove` flow, wired.
/// </summary>
public sealed class MoveToCloudFlow : IMoveToCloud
{
    /// <summary>
    /// Services shared by the flow and its Host, which reads them through its Flow reference.
    /// </summary>
    private readonly AppDatabase Data;
    private readonly AppEnvironment Environment_;
    private readonly CloudSync Sync;
    private readonly LicenceGate Gate;
    private readonly ILicenceStore Licences;
    private readonly IDeviceCredentialStore Credentials;
    private readonly IMachineIdentity Machine;
    private readonly MainCounterService Counters;
    private readonly CounterDeviceStore Devices;

    public MoveToCloudFlow(
        AppDatabase data, AppEnvironment environment, CloudSync sync, LicenceGate gate,
        ILicenceStore licences, IDeviceCredentialStore credentials, IMachineIdentity machine,
        MainCounterService counters, CounterDeviceStore devices)
    {
        Data = data;
        Environment_ = environment;
        Sync = sync;
        Gate = gate;
        Licences = licences;
        Credentials = credentials;
        Machine = machine;
        Counters = counters;
        Devices = devices;
    }

    // One move over this shop's database. Cheap to build.
    private ShopMove Move() => new ShopMove(
        Data.Database,
        new global::QuavaRix.Sync.CloudMoveClient(Sync.Api()),
        new Host(this),
        null);

    public MoveCheck Check() => Move().Check();

    /// <summary>
    /// A closed database yields "none" without being touched; otherwise ShopMove reads the pending
    /// step from the database itself.
    /// </summary>
    public string PendingStep() => Data.IsOpen
        ? ShopMove.StepOf(Data.Database)
        : "none";

    public async Task<CloudSeatResult<MoveTicket>> SignInAsync(string login, string password, CancellationToken ct = default)
    {
        // Identifies this machine to the seat service by machine name, OS description and app
        // version; ConfigureAwait(false) lets the continuation run off the calling thread.
        var result = await Sync.Api()
            .SignInForSeatAsync(login, password,
                deviceName: Environment.MachineName,
                os: System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                appVersion: Company.Version,
                ct: ct)
            .ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Run and cancel each get their own new ShopMove; the ticket is what is handed to both.
    /// </summary>
    public Task<MoveOutcome> RunAsync(MoveTicket ticket, IProgress<MoveProgress> progress, CancellationToken ct = default)
        => Move().RunAsync(ticket, progress, ct);

    public Task<MoveOutcome> CancelAsync(MoveTicket ticket, CancellationToken ct = default)
        => Move().CancelAsync(ticket, ct);

    /// <summary>What the move needs from this app: folders, licence, backup and the switch to the cloud.</summary>
    private sealed class Host : IShopMoveHost
    {
        private readonly MoveToCloudFlow Flow;
        public Host(MoveToCloudFlow flow) => Flow = flow;

        /// <summary>
        /// Working files go in a "moves" subfolder of the legacy data folder.
        /// </summary>
        public string WorkFolder => System.IO.Path.Combine(Flow.Environment_.Legacy.DataFolder, "moves");

        public string Lineage => "single";

        // The key this shop already holds a licence under, or null when there is none.
        public string? OfflineLicenceKey
        {
            get
            {
                // Blocks on the async load because a property getter cannot await; an empty key is
                // reported as null, the same as a missing one.
                var key = Flow.Licences.LoadAsync().AsTask().GetAwaiter().GetResult().LicenceKey;
                return string.IsNullOrEmpty(key) ? null : key;
            }
        }

        // The name this main drawer is known by on the other machines.
        public string? DrawerName => Flow.Devices?.Load().MainName;

        public IDeviceCredentialStore Credentials => Flow.Credentials;

        public Task<string?> BackupAsync(CancellationToken ct)
        {
            // The backup runs on a thread-pool thread; the token only prevents it from starting.
            return Task.Run<string?>(() =>
            {
                var backup = SystemBackend.Over(
                    Flow.Data.Database, Flow.Environment_.Legacy, null, Flow.Licences, null, null).LocalBackups.CreateLocalBackup();
                // A non-null local backup is returned as is.
                if (backup is not null)
                {
                    return backup;
                }

                // Fallback is the "snapshot" entry of the move record; with neither, the exception
                // below faults the returned task.
                var snapshot = MoveRecord.Read(Flow.Data.Database).GetValueOrDefault("snapshot");
                AppLog.Warn("Move to QuavaRix Cloud: the local backup could not be made; the move's snapshot is kept as the backup.");
                if (snapshot is null)
                {
                    throw new InvalidOperationException("A backup of the shop could not be made before the move. Free some disk space and try again.");
                }

                return snapshot;
            }, ct);
        }

        /// <summary>
        /// Copies every licence field into an ActivationGrant; the shop name falls back to the
        /// device's tenant name, then to an empty string.
        /// </summary>
        public Task AdoptLicenceAsync(SeatGrant grant, CancellationToken ct)
            => Flow.Gate.AdoptCloudSeatAsync(
                new ActivationGrant(Token: grant.Licence.Token, CustomerId: grant.Licence.CustomerId, CustomerName: grant.Licence.CustomerName,
                                   ShopName: grant.Licence.ShopName, Product: grant.Licence.Product, ExpiresAt: grant.Licence.ExpiresAt,
                                   TokenExpiresAt: grant.Licence.TokenExpiresAt, IsTrial: grant.Licence.IsTrial, SeatLimit: grant.Licence.SeatLimit)
                , grant.Licence.LicenceKey, grant.Licence.ShopName ?? grant.Device.TenantName ?? string.Empty, ct);

        public void OnCloud()
        {
            // Reloads branches from the database, then shows the counters' cloud notice when a
            // counter service is present.
            Flow.Data.Branches.Load(Flow.Data.Database);
            Flow.Counters?.SetCloudNotice(true);

            // Sync runs from here on, without saving the switch.
            Flow.Sync.SetEnabled(true, false);
        }
    }
}
