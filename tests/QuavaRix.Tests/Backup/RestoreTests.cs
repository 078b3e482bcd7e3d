/*
 * Restores a backup through the test shop's restore service with the admin user and the shop's
 * permissions, then checks both the shop's data and the local backup list. A good backup brings
 * the sale count back, raises Restored once and leaves a pre-restore safety copy. A file that is
 * not a zip, or a zip whose database has lost a core table, is refused with a message and leaves
 * the sales and the backup list untouched. A zip holding a legacy-schema file under the entry name
 * agripos.db is also accepted and comes back with the v2 device table filled.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using QuavaRix.Backup;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;

namespace QuavaRix.Tests.Backup;

/// <summary>
/// Restores as BackupViewModel runs them: SystemBackend.RestoreService.Restore with the signed-in
/// user and their permissions, from a file in the local list or one the user picked.
/// </summary>
public sealed class RestoreTests
{
    [Fact]
    public void Restore_from_a_local_backup_brings_the_data_back_and_keeps_a_safety_copy()
    {
        using var shop = new BackupShop();
        var local = shop.Local();
        // The backup holds the shop's three starting sales, and the two added after it are what
        // the restore must take away, so the count goes from 5 back to 3.
        var zip = local.CreateBackup()!;
        shop.AddSales(2);
        var restore = shop.Restore();
        var restored = 0;
        // Counts how many times Restored is raised, so the check below proves it fires exactly
        // once for one restore.
        restore.Restored += (_, _) => restored++;

        var error = restore.Restore(BackupShop.Admin, shop.Permissions, zip);

        Assert.Null(error);
        Assert.Equal(3, shop.Sales);
        Assert.Equal(1, restored);
        // The restore first saves the current data as a backup, which shows up in the local list
        // under this file-name prefix.
        Assert.Contains(local.ListBackups(), b => b.FileName.StartsWith("AgriPOS_PreRestore_", StringComparison.Ordinal));
    }

    [Fact]
    public void A_file_that_is_no_backup_or_lacks_the_core_tables_is_refused_and_nothing_changes()
    {
        using var shop = new BackupShop();
        var notZip = Path.Combine(shop.Shop.Folder, "notes.zip");
        File.WriteAllText(notZip, "shopping list, not a backup");
        // The shop's own file with one of the core tables gone.
        var brokenDb = Path.Combine(shop.Shop.Folder, "broken.db");
        // The shop's handles are let go first, so the copy is taken from a file the shop no longer
        // holds open.
        shop.Db.ReleaseFileHandles();
        File.Copy(shop.Shop.DatabasePath, brokenDb);
        // Pooling is off so that disposing the connection closes the file before it is zipped.
        using (var connection = new SqliteConnection($"Data Source={brokenDb};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DROP TABLE sale_items";
            command.ExecuteNonQuery();
        }
        var brokenZip = Path.Combine(shop.Shop.Folder, "broken.zip");
        LegacyBackupFormat.CreateZip(brokenDb, brokenZip);
        var restore = shop.Restore();

        // A text file named .zip is reported as corrupt, and a database without sale_items names
        // the missing table in the error.
        Assert.Contains("corrupt", restore.Restore(BackupShop.Admin, shop.Permissions, notZip));
        Assert.Contains("missing tables: sale_items", restore.Restore(BackupShop.Admin, shop.Permissions, brokenZip));
        // Both refusals come before any change: the sales stay at 3 and no pre-restore safety copy
        // is written.
        Assert.Equal(3, shop.Sales);
        Assert.Empty(shop.Local().ListBackups());
    }

    [Fact]
    public void A_1x_backup_zip_with_agripos_db_inside_is_restored()
    {
        using var shop = new BackupShop();
        // The 1.x app's file: the legacy schema only, one bill, zipped as agripos.db.
        var legacyDb = Path.Combine(shop.Shop.Folder, "agripos.db");
        // The 1.x file gets only the legacy baseline schema and one sale, and its handles are
        // released so the zip can read it.
        var legacy = new AgroDatabase(legacyDb, shop.Shop.Clock);
        legacy.Write(s => LegacyBaseline.Create(s));
        legacy.Write(shop.AddSale);
        legacy.ReleaseFileHandles();
        var zip = Path.Combine(shop.Shop.Folder, "AgriPOS_20240101_0900.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(legacyDb, "agripos.db");
        }
        // A null error means the legacy extractor can read this zip as a backup before the restore
        // is attempted.
        Assert.Null(LegacyBackupFormat.TryExtractDatabase(zip, Path.Combine(shop.Shop.Folder, "read.db")));

        var error = shop.Restore().Restore(BackupShop.Admin, shop.Permissions, zip);

        Assert.Null(error);
        Assert.Equal(1, shop.Sales);
        // The restored file has a v2_device install id, so the restore brought the legacy file up
        // to the v2 tables.
        Assert.NotNull(shop.Db.Read(s => s.Scalar("SELECT install_id FROM v2_device")));
    }
}
