/*
 * Tests a dump and restore of a shop moved into PostgreSQL. Two sales are written, a local backup
 * is dumped, and a third sale follows. Restoring the dump must bring back only the first two sales
 * and keep a safety dump of the state it replaced. Afterwards, every database whose name starts
 * with the hosted name and an underscore is dropped.
 */
using Npgsql;
using QuavaRix.Backup;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Migration.ServerBackup;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Migration;

/// <summary>A shop on PostgreSQL backed up and restored as SystemBackend builds the services on the server engine.</summary>
public sealed class ServerBackupTests
{
    [Fact]
    public void A_shop_on_postgresql_is_dumped_with_pg_dump_and_restored_with_pg_restore()
    {
        var tools = PgTools.Find();
        // The test cannot run unless PgTools.Find locates the tools on this machine.
        Assert.NotNull(tools);
        using var shop = TestShop.Create();
        using var hosted = TestPostgresShop.MoveFrom(shop);
        var db = hosted.Open();
        var folders = BackupFolders.UnderDocuments(Path.Combine(shop.Folder, "Documents"), shop.Folder);
        void Sell(string invoice) => db.Write(s => s.Execute(
            "INSERT INTO sales (invoice_number, sale_date, subtotal, total, paid_amount, created_at) VALUES (@invoice, '2026-03-14', 40, 40, 40, '2026-03-14 12:00:00')",
            new { invoice }));
        try
        {
            Sell("INV-1");
            Sell("INV-2");
            var dump = new PgBackupService(db, folders, shop.Clock, tools, TestShop.AppVersion).CreateLocalBackup();
            Assert.NotNull(dump);
            Assert.NotNull(PgBackupManifest.Read(dump));
            Sell("INV-3");

            var restore = new PgRestoreService(db, folders, shop.Clock, tools, TestShop.AppVersion, LegacyLineage.SingleCounter);
            var refusal = restore.Restore(dump);
            // Restore returns null on success and otherwise a refusal, which becomes the failure
            // message.
            Assert.True(refusal is null, refusal);

            // The pools are cleared so that reading after the restore opens new connections rather
            // than reusing pooled ones.
            NpgsqlConnection.ClearAllPools();
            var restored = hosted.Open();
            Assert.Equal(["INV-1", "INV-2"], restored.Read(s => s.Query("SELECT invoice_number FROM sales ORDER BY id")).Select(r => r.TextOrEmpty("invoice_number")));
            Assert.True(File.Exists(restore.LastSafetyCopies.Dump));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            foreach (var aside in PgDatabases.Named(LegacyShop.Server, hosted.Database + "_"))
                PgDatabases.Drop(LegacyShop.Server, aside);
        }
    }
}
