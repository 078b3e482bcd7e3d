using Microsoft.Data.Sqlite;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;

namespace QuavaRix.Tests.Data;

/// <summary>
/// A new shop database in a temporary folder, made the way a fresh install makes one
/// (LegacyBridge.FreshInstall): the legacy baseline written into an empty file, then the V2 schema
/// and the row identities (Extend). Open() opens it as the program does; Dispose deletes the folder.
/// </summary>
public sealed class TestShop : IDisposable
{
    public const string AppVersion = "2.0.0-test";

    /// <summary>The clock a shop gets unless a test gives its own.</summary>
    public static readonly DateTimeOffset Noon = new(2026, 3, 14, 12, 0, 0, TimeSpan.FromHours(5));

    private TestShop(string folder, IClock clock)
    {
        Folder = folder;
        Clock = clock;
    }

    public string Folder { get; }

    public string DatabasePath => Path.Combine(Folder, "quavarix.db");

    public IClock Clock { get; }

    public static TestShop Create(IClock? clock = null)
    {
        var shop = new TestShop(Directory.CreateTempSubdirectory("quavarix-shop-").FullName, clock ?? new FixedClock(Noon));
        var database = new AgroDatabase(shop.DatabasePath, shop.Clock);
        database.Write(session => LegacyBaseline.Create(session));
        Extend(database);
        database.ReleaseFileHandles();
        return shop;
    }

    /// <summary>The V2 schema and the row identities, as every open of a shop applies them.</summary>
    public static void Extend(AgroDatabase database) => database.Write(session =>
    {
        V2Schema.Apply(session, AppVersion);
        RowIdentity.Backfill(session);
    });

    public AgroDatabase Open() => new(DatabasePath, Clock);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); }
        catch (IOException) { }
    }
}
