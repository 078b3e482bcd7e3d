using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Backup;

/// <summary>
/// The Local Backups tab as BackupViewModel drives it through SystemBackend.LocalBackups: a backup
/// made while the shop is selling, the list, the check of what it holds, the prune after an upload,
/// and the copy kept on this PC when the backups folder is a synced one.
/// </summary>
public sealed class LocalBackupTests
{
    [Fact]
    public void Backup_taken_while_selling_is_listed_verified_and_old_ones_pruned()
    {
        using var shop = new BackupShop();
        var local = shop.Local();

        // A fourth bill is being written (not yet committed) while the backup copies the open file.
        string? zip = null;
        shop.Db.Write(s =>
        {
            shop.AddSale(s);
            zip = local.CreateBackup();
        });

        Assert.NotNull(zip);
        Assert.Equal(zip, Assert.Single(local.ListBackups()).Path);
        var extracted = Path.Combine(shop.Shop.Folder, "check.db");
        Assert.Null(LegacyBackupFormat.TryExtractDatabase(zip!, extracted));
        var report = DatabaseVerifier.Verify(extracted);
        Assert.True(report.IsHealthy);
        Assert.Equal(3, report.Digests.Single(d => d.Table == "sales").Rows);
        Assert.Equal(4, shop.Sales);

        // A pre-v2 safety copy, then six more backups a minute apart; the prune keeps the five
        // newest and never the pre-v2 copy.
        var preV2 = Path.Combine(local.BackupDirectory(), LegacyBackupFormat.FileName(TestShop.Noon.LocalDateTime, LocalBackupService.PreV2Tag));
        LegacyBackupFormat.CreateZip(extracted, preV2);
        var later = Enumerable.Range(1, 6)
            .Select(m => shop.Local(new FixedClock(TestShop.Noon.AddMinutes(m))).CreateBackup()!)
            .ToList();
        local.Prune(5);

        Assert.Equal([.. later.Skip(1).Reverse(), preV2], local.ListBackups().Select(b => b.Path));
    }

    [Fact]
    public void Backup_in_a_OneDrive_folder_is_also_kept_on_this_pc()
    {
        using var shop = new BackupShop(Path.Combine("OneDrive", "Documents"));
        var copies = Path.Combine(shop.Shop.Folder, "Copies");
        var local = new LocalCopyBackups(shop.Local(), copies);

        var zip = local.CreateLocalBackup();

        Assert.Equal("OneDrive", local.Synced?.Provider);
        Assert.NotNull(zip);
        var copy = Assert.Single(local.Copies());
        Assert.Equal(Path.GetFileName(zip), Path.GetFileName(copy));
        Assert.Equal(File.ReadAllBytes(zip!), File.ReadAllBytes(copy));
    }
}
