using System.Net;
using System.Net.Sockets;
using QuavaRix.Backup;
using QuavaRix.Licensing;
using QuavaRix.Stubs.LicenceServer;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Backup;

/// <summary>
/// Cloud backups as SystemBackend builds CloudBackupService (the licence connection, the stored
/// licence, the local backups and the restore) and as BackupViewModel's "Backup Now" and
/// BackupAutomation's scheduler call it, against the licence-server stand-in that refuses them.
/// </summary>
public sealed class CloudBackupTests : IDisposable
{
    private readonly LicenceServerStandIn _server = LicenceServerStandIn.Start();
    private readonly BackupShop _shop = new();
    private readonly InMemoryBackupStatusStore _status = new();
    private readonly ManualTime _time = new(TestShop.Noon);

    public void Dispose()
    {
        _shop.Dispose();
        _server.Dispose();
    }

    private CloudBackupService Cloud(string? baseUrl = null)
    {
        var options = new LicenceServerOptions { BaseUrl = baseUrl ?? new Uri(_server.BaseAddress, "api/v1").ToString() };
        return new CloudBackupService(_shop.Db, new LicenceApiClient(LicenceHttp.CreateClient(options), options),
            new InMemoryLicenceStore(LicenceState.Empty with { Token = "stored-token" }),
            _shop.Local(), _shop.Restore(), _status, _shop.Shop.Clock, _time);
    }

    /// <summary>The uploads tried so far, as the backup log tells them.</summary>
    private int Uploads() => File.ReadLines(_shop.Folders.BackupLogFile).Count(l => l.Contains("Uploading to server"));

    [Fact]
    public async Task Refused_upload_is_reported_and_not_retried()
    {
        var cloud = Cloud();

        var error = await cloud.UploadNowAsync(BackupShop.Admin, _shop.Permissions);

        Assert.StartsWith("The cloud backup subscription has expired", error);
        Assert.True(_status.Load().IsFailed);
        Assert.Single(_shop.Local().ListBackups());

        _shop.AddSales(1);
        Assert.False(await cloud.AutoBackupIfNeededAsync());
        Assert.Equal(2, Uploads());
        Assert.Null(cloud.NextRetryAt);
        Assert.Null(_status.Load().NextRetryAt);
    }

    [Fact]
    public async Task Unreachable_server_is_tried_again_after_ten_minutes()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var cloud = Cloud($"http://127.0.0.1:{port}/api/v1");

        Assert.False(await cloud.AutoBackupIfNeededAsync());

        Assert.Equal(TestShop.Noon + CloudBackupService.FirstRetryDelay, cloud.NextRetryAt);
        Assert.NotNull(_status.Load().NextRetryAt);
    }

    [Fact]
    public async Task Scheduler_backs_up_only_after_a_change_and_the_upload_gap()
    {
        var cloud = Cloud();
        await using var scheduler = new BackupScheduler(cloud, _time);

        await cloud.AutoBackupIfNeededAsync();
        Assert.Equal(1, Uploads());

        // Nothing changed since: skipped, and the gap starts now.
        await cloud.AutoBackupIfNeededAsync();
        Assert.Equal(1, Uploads());

        // A new bill, but the gap has not passed.
        _shop.AddSales(1);
        await cloud.AutoBackupIfNeededAsync();
        Assert.Equal(1, Uploads());

        _time.Now += CloudBackupService.MinUploadGap;
        await cloud.AutoBackupIfNeededAsync();
        Assert.Equal(2, Uploads());

        // The closing backup runs whether or not anything changed.
        await scheduler.RunOnCloseAsync();
        Assert.Equal(3, Uploads());
    }

    /// <summary>A clock the test moves by hand, standing in for the scheduler's TimeProvider.</summary>
    private sealed class ManualTime(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now.ToUniversalTime();
    }
}
