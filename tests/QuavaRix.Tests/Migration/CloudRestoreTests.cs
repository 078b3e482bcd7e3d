/*
 * Tests that a database restored through CloudStandIn passes its check and replaces a shop's file.
 * One PC sells twice, and its file becomes CloudStandIn's restore source. A second PC enrols and
 * copies its file to where LegacyPaths looks. It then requests the restore, waits for it to be
 * built, downloads it, verifies it and completes it. Last, it stages the restore with the live
 * file's install identity and enrolment, sets an admin password and adopts it. The identity and
 * enrolment must be read from the live file before adoption, since adoption replaces that file.
 */
using Microsoft.Data.Sqlite;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Migration.CloudRestore;
using QuavaRix.Stubs.Cloud;
using QuavaRix.Sync;
using QuavaRix.Tests.Data;
using QuavaRix.Tests.Sync;

namespace QuavaRix.Tests.Migration;

/// <summary>A restore from the cloud stand-in finished as CloudRestoreFlow finishes it on a shop file.</summary>
public sealed class CloudRestoreTests : IAsyncLifetime
{
    private CloudStandIn _cloud = null!;

    /// <summary>
    /// Each test starts a CloudStandIn of its own, and DisposeAsync disposes it when the test ends.
    /// </summary>
    public async Task InitializeAsync() => _cloud = await CloudStandIn.StartAsync();

    public async Task DisposeAsync() => await _cloud.DisposeAsync();

    [Fact]
    public async Task A_checked_restore_is_staged_and_adopted_in_place_of_the_shops_file()
    {
        using var source = CloudShop.Open(_cloud, "machine-1");
        source.Sell("S-1", 10m);
        source.Sell("S-2", 20m);
        // The source file's handles and every pooled SQLite connection are released before the
        // path is handed to CloudStandIn as the restore source.
        source.Db.ReleaseFileHandles();
        SqliteConnection.ClearAllPools();
        _cloud.SetRestoreSource(CloudShop.LicenceKey, source.Db.Path);

        using var pc = CloudShop.Open(_cloud, "machine-2");
        Assert.True((await new DeviceEnrolment(pc.Db, pc.Api, pc.Credentials).EnrolAsync(pc.Activation.Current()!)).IsEnrolled);
        // This PC's shop file, where LegacyPaths looks.
        using var shop = new LegacyShop();
        pc.Db.ReleaseFileHandles();
        SqliteConnection.ClearAllPools();
        File.Copy(pc.Db.Path, shop.Paths.DatabaseFile, overwrite: true);
        var live = new AgroDatabase(shop.Paths.DatabaseFile, LegacyShop.Clock);
        var adopter = new CloudRestoreAdopter(shop.Paths, LegacyShop.Clock, TestShop.AppVersion, LegacyLineage.SingleCounter);

        var client = new CloudRestoreClient(pc.Api, pc.Credentials);
        var manifest = await client.WaitUntilBuiltAsync(await client.RequestAsync());
        var download = await client.DownloadAsync(manifest, adopter.WorkFolder(manifest.RestoreId));
        var check = RestoredDatabaseCheck.Verify(download.DatabasePath, manifest, LegacyLineage.SingleCounter);
        Assert.True(check.Passed, string.Join("; ", check.Problems));
        Assert.All(check.Figures, f => Assert.True(f.Matches, f.Key));

        var completion = await client.CompleteAsync(manifest);
        var identity = InstallIdentity.Read(live.Path);
        // Staging gets the identity and enrolment read from the live file, and the assertions
        // below expect the install id to survive adoption and the sync device id to be the one the
        // completion returned.
        var staged = adopter.Stage(download.DatabasePath, manifest, completion, identity, RestoredSync.Enrolment(live), currentDatabase: live.Path);
        Assert.Equal("admin", adopter.SetAdminPassword(staged, "new-secret-1"), ignoreCase: true);
        var result = adopter.Adopt(staged, live);

        Assert.True(File.Exists(result.SafetyZip));
        // The two sales were made on machine-1, so counting them here shows the live file now
        // holds the restored data.
        Assert.Equal(2L, live.Read(s => Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM sales"))));
        Assert.Equal(identity!.InstallId, InstallIdentity.Read(live)!.InstallId);
        Assert.Equal(completion.DeviceId, live.Read(s => s.Scalar("SELECT value FROM v2_sync_state WHERE key = 'sync.device_id'")));
        live.ReleaseFileHandles();
    }
}
