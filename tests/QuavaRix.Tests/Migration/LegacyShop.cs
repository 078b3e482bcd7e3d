using Microsoft.Data.Sqlite;
using Npgsql;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Legacy;
using QuavaRix.Migration.Bridge;
using QuavaRix.Migration.ServerBackup;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Migration;

/// <summary>
/// A shop of the 1.x program: its agripos.db at user_version 20 (the baseline less what v21 added),
/// with customers, a supplier, sales and purchases, laid out where LegacyPaths looks under a data
/// root of its own. Bridge() builds the LegacyBridge as the desktop's BridgeMigration gets it.
/// Dispose drops any PostgreSQL database it made and deletes the root.
/// </summary>
internal sealed class LegacyShop : IDisposable
{
    private readonly List<string> _databases = [];

    public LegacyShop()
    {
        Root = Directory.CreateTempSubdirectory("quavarix-1x-").FullName;
        Paths = new LegacyPaths(Path.Combine(Root, "Roaming"), Path.Combine(Root, "Documents"));
        Directory.CreateDirectory(Paths.DataFolder);
        var db = new AgroDatabase(Paths.DatabaseFile, Clock);
        db.Write(s =>
        {
            LegacyBaseline.Create(s);
            s.Execute("DROP TABLE supplier_notes");
            s.Execute("PRAGMA user_version = 20");
            s.Execute("INSERT INTO customers (name, balance, created_at) VALUES ('Aslam', 150, '2025-11-02 09:00:00'), ('Bashir', 0, '2025-11-02 09:00:00')");
            s.Execute("INSERT INTO suppliers (company_name, balance, created_at) VALUES ('Kissan Seeds', 500, '2025-11-02 09:00:00')");
            s.Execute("INSERT INTO sales (invoice_number, customer_id, sale_date, subtotal, total, paid_amount, balance, created_at) VALUES " +
                      "('INV-1', NULL, '2025-11-03', 100, 100, 100, 0, '2025-11-03 10:00:00'), " +
                      "('INV-2', 1, '2025-11-03', 250, 250, 100, 150, '2025-11-03 11:00:00'), " +
                      "('INV-3', 2, '2025-11-04', 75.5, 75.5, 75.5, 0, '2025-11-04 10:00:00')");
            s.Execute("INSERT INTO purchases (invoice_number, supplier_id, purchase_date, subtotal, total, paid_amount, balance, created_at) VALUES " +
                      "('PUR-1', 1, '2025-11-01', 1000, 1000, 500, 500, '2025-11-01 10:00:00'), " +
                      "('PUR-2', 1, '2025-11-02', 300, 300, 300, 0, '2025-11-02 10:00:00')");
        });
        db.ReleaseFileHandles();
        SqliteConnection.ClearAllPools();
    }

    public static IClock Clock { get; } = new FixedClock(TestShop.Noon);

    public string Root { get; }

    public LegacyPaths Paths { get; }

    /// <summary>The 1.x program running or not, as the probe finds it.</summary>
    public bool LegacyRunning { get; set; }

    /// <summary>The bridge for this PC: the Classic upgrade, this shop's probe, the test clock.</summary>
    public LegacyBridge Bridge(PostgreSqlTarget? moveTarget = null, Action<string>? checkpoint = null) =>
        new(Paths, new LegacySchemaUpgrader(), new Probe(this), Clock, TestShop.AppVersion)
        {
            MoveTarget = moveTarget,
            Checkpoint = checkpoint,
            MoveParallelism = 1,
        };

    /// <summary>A new, empty database on the test server (QUAVARIX_TEST_PG), as the shop's move target.</summary>
    public PostgreSqlTarget NewDatabase()
    {
        var name = "quavarix_1x_" + Guid.NewGuid().ToString("N")[..12];
        PgDatabases.Create(Server, name);
        _databases.Add(name);
        return PgDatabases.Retarget(Server, name);
    }

    public static PostgreSqlTarget Server => DatabaseTarget.PostgreSql(Environment.GetEnvironmentVariable("QUAVARIX_TEST_PG")
        ?? throw new InvalidOperationException("QUAVARIX_TEST_PG is not set: run the tests with test.sh, which starts the PostgreSQL they use."));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        NpgsqlConnection.ClearAllPools();
        foreach (var name in _databases.SelectMany(d => PgDatabases.Named(Server, d)).Distinct())
        {
            PgDatabases.Drop(Server, name);
        }

        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }

    /// <summary>Collects a run's progress lines as they come (Progress&lt;T&gt; would post them later).</summary>
    public sealed class Steps : IProgress<MigrationProgress>
    {
        public List<MigrationProgress> Lines { get; } = [];

        public void Report(MigrationProgress value) => Lines.Add(value);
    }

    private sealed class Probe(LegacyShop shop) : ILegacyProcessProbe
    {
        public bool IsLegacyRunning() => shop.LegacyRunning;
    }
}
