using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Backup;

/// <summary>
/// A new shop (TestShop) with three sales, its backups under a Documents folder of its own, and the
/// backup services built over it as SystemBackend builds them for a local shop file.
/// </summary>
internal sealed class BackupShop : IDisposable
{
    /// <summary>The seeded Admin, as the desktop hands a signed-in user to the Domain.</summary>
    public static readonly UserAccount Admin = new(1, "Admin", "admin", "Admin", true, null, string.Empty);

    private int _invoices;

    public BackupShop(string documents = "Documents")
    {
        Shop = TestShop.Create();
        Db = Shop.Open();
        Folders = BackupFolders.UnderDocuments(Path.Combine(Shop.Folder, documents), Path.Combine(Shop.Folder, "temp"));
        AddSales(3);
    }

    public TestShop Shop { get; }
    public AgroDatabase Db { get; }
    public BackupFolders Folders { get; }

    public LocalBackupService Local(IClock? clock = null) => new(Db, Folders, clock ?? Shop.Clock);

    public RestoreService Restore() => new(Db, Folders, Shop.Clock, TestShop.AppVersion);

    /// <summary>As SystemBackend.LoadPermissions reads them.</summary>
    public Permissions Permissions => Permissions.Loaded(Db.Read(RoleReader.PermissionMap));

    public long Sales => Convert.ToInt64(Db.Read(s => s.Scalar("SELECT COUNT(*) FROM sales")));

    public void AddSales(int count) => Db.Write(s =>
    {
        for (var i = 0; i < count; i++) AddSale(s);
    });

    /// <summary>A paid cash bill of 100, written as the sales row the till leaves.</summary>
    public void AddSale(DbSession s) => s.Execute(
        "INSERT INTO sales (invoice_number, sale_date, subtotal, total, paid_amount, created_at) VALUES (@invoice, @at, 100, 100, 100, @at)",
        new { invoice = "INV-" + ++_invoices, at = LegacyDates.ToIso(Shop.Clock.LocalNow) });

    public void Dispose()
    {
        Db.ReleaseFileHandles();
        Shop.Dispose();
    }
}
