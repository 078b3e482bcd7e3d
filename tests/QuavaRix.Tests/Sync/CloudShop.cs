using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Tests.Data;
using QuavaRix.Stubs.Cloud;
using QuavaRix.Sync;

namespace QuavaRix.Tests.Sync;

/// <summary>
/// One PC of a shop on a new shop database, wired to the cloud stand-in the way the desktop's
/// CloudSync wires it: its own options, credential store, activation and HTTP client.
/// </summary>
internal sealed class CloudShop : IDisposable
{
    public const string LicenceKey = "QRX-TEST-0001";

    private readonly TestShop _shop;

    private CloudShop(TestShop shop, AgroDatabase db, SyncOptions options, string machineId)
    {
        _shop = shop;
        Db = db;
        Options = options;
        Activation = new FixedActivationSource(new LegacyActivation(LicenceKey, "legacy-token", machineId));
        Http = SyncApiClient.CreateHttpClient(options);
    }

    public string Folder => _shop.Folder;
    public AgroDatabase Db { get; }
    public SyncOptions Options { get; }
    public FixedActivationSource Activation { get; }
    public InMemoryDeviceCredentialStore Credentials { get; } = new();
    public HttpClient Http { get; }
    public SyncApiClient Api => new(Http, Options);

    /// <summary>A new shop (the Data tests' TestShop, on the wall clock) with this PC's install identity.</summary>
    public static CloudShop Open(CloudStandIn cloud, string machineId)
    {
        var shop = TestShop.Create(SystemClock.Instance);
        var db = shop.Open();
        db.Write(s => s.Execute("INSERT INTO v2_device (install_id, machine_id, created_at, app_version) VALUES (@id, @machineId, @at, @version)",
            new { id = Guid.NewGuid().ToString(), machineId, at = "2026-01-01 09:00:00", version = TestShop.AppVersion }));
        var options = new SyncOptions
        {
            BaseUrl = cloud.ApiV2,
            Enabled = true,
            BackoffBase = TimeSpan.FromMilliseconds(1),
            BackoffCap = TimeSpan.FromMilliseconds(5),
            RequestTimeout = TimeSpan.FromSeconds(20),
        };
        return new CloudShop(shop, db, options, machineId);
    }

    /// <summary>The worker the desktop starts over this shop (SyncWorker.Create, no applier).</summary>
    public SyncWorker Worker() => SyncWorker.Create(Db, Options, Http, Credentials, Activation, null);

    /// <summary>A counter sale, written through the shop database's write path.</summary>
    public void Sell(string invoice, decimal total) => Db.Write(s => s.Execute(
        "INSERT INTO sales (invoice_number, sale_date, subtotal, total, paid_amount, created_at) " +
        "VALUES (@invoice, '2026-01-02', @total, @total, @total, '2026-01-02 10:00:00')",
        new { invoice, total = (double)total }));

    public long Count(string sql) => Db.Read(s => Convert.ToInt64(s.Scalar(sql)));

    public void Dispose()
    {
        Http.Dispose();
        Db.ReleaseFileHandles();
        _shop.Dispose();
    }
}
