/*
 * Tests the move of a 1.x shop into a PostgreSQL database on the test server, and its export back
 * out. LegacyShop.NewDatabase supplies a fresh target for each move. The tests compare
 * FinancialSnapshot figures from the file with figures read from the target. They also check the
 * move record and that the file is removed. One test resumes a move cut off by a checkpoint that
 * throws, and another writes the moved shop back to a version-23 SQLite file. The last two move
 * TestShop files holding an added index or foreign key, then query PostgreSQL's catalogs through
 * Scalar.
 */
using Microsoft.Data.Sqlite;
using Npgsql;
using QuavaRix.Data;
using QuavaRix.Migration.Bridge;
using QuavaRix.Migration.Move;
using QuavaRix.Migration.Reconciliation;
using QuavaRix.Tests.Data;

namespace QuavaRix.Tests.Migration;

/// <summary>The 1.x shop moved into PostgreSQL by LegacyBridge (BridgeMigration with a move target), and written back out for 1.x.</summary>
public sealed class PostgresMoveTests
{
    /// <summary>
    /// Builds the snapshot from the target's schema over a connection of its own, so it can be
    /// compared with the one FinancialSnapshot.Of takes from a file.
    /// </summary>
    private static FinancialSnapshot FiguresIn(PostgreSqlTarget target)
    {
        using var pg = new NpgsqlConnection(target.ConnectionString);
        pg.Open();
        return FinancialSnapshot.Build(new PgFigureSource(pg, null, target.Schema));
    }

    [Fact]
    public void A_1x_shop_moves_to_postgresql_verified_with_equal_figures_and_its_file_put_aside()
    {
        using var shop = new LegacyShop();
        var target = shop.NewDatabase();
        var source = FinancialSnapshot.Of(shop.Paths.DatabaseFile);

        var outcome = shop.Bridge(target).Run(new LegacyShop.Steps());

        Assert.Equal(MigrationOutcomeKind.Migrated, outcome.Kind);
        Assert.True(outcome.Report!.Move!.Verified);
        Assert.Contains(outcome.Report.Move.Tables, t => t is { Table: "sales", RowsBefore: 3, RowsAfter: 3, DigestsEqual: true });
        Assert.Empty(source.DifferencesFrom(FiguresIn(target)));
        // After a finished move the bridge no longer asks for one, and the SQLite file is gone
        // from its folder.
        Assert.True(LegacyBridge.MoveFinished(target));
        Assert.False(LegacyBridge.MoveRequired(shop.Paths, target));
        Assert.False(File.Exists(shop.Paths.DatabaseFile));
        Assert.True(DatabaseRecord.Moved(shop.Paths));
        Assert.Equal(target.ToString(), DatabaseRecord.Read(shop.Paths)!.Database);
        // Every later start only opens the moved shop: it is never moved again.
        Assert.Equal(MigrationOutcomeKind.AlreadyMigrated, shop.Bridge(target).Run(new LegacyShop.Steps()).Kind);
        Assert.Empty(source.DifferencesFrom(FiguresIn(target)));
    }

    [Fact]
    public void A_move_interrupted_part_way_goes_on_at_the_next_start()
    {
        using var shop = new LegacyShop();
        var target = shop.NewDatabase();

        var stopped = shop.Bridge(target, step =>
        {
            // The checkpoint throws once the sales table has been copied, leaving the move part
            // way, with the in-progress record set.
            if (step == "move:copied:sales") throw new IOException("the PC was switched off");
        }).Run(new LegacyShop.Steps());

        Assert.Equal(MigrationOutcomeKind.Failed, stopped.Kind);
        Assert.True(DatabaseRecord.MoveInProgress(shop.Paths));
        Assert.True(LegacyBridge.MoveRequired(shop.Paths, target));

        var steps = new LegacyShop.Steps();
        var outcome = shop.Bridge(target).Run(steps);

        Assert.Equal(MigrationOutcomeKind.Migrated, outcome.Kind);
        Assert.True(outcome.Report!.Move!.Verified);
        // The resumed run reports the backup step as done before rather than taking it again.
        Assert.Contains(steps.Lines, l => l is { Step: MigrationStep.M3Backup, Detail: MigrationProgress.DoneBefore });
        Assert.False(DatabaseRecord.MoveInProgress(shop.Paths));
        // Three is the 1.x shop's number of sales, so the resumed move copied every sales row.
        Assert.Equal(3L, Convert.ToInt64(new AgroDatabase(target).Read(s => s.Scalar("SELECT COUNT(*) FROM sales"))));
    }

    [Fact]
    public void A_moved_shop_is_written_back_to_a_file_1x_opens_with_its_tables_and_figures()
    {
        using var shop = new LegacyShop();
        var target = shop.NewDatabase();
        var source = FinancialSnapshot.Of(shop.Paths.DatabaseFile);
        Assert.Equal(MigrationOutcomeKind.Migrated, shop.Bridge(target).Run(new LegacyShop.Steps()).Kind);
        var into = Path.Combine(shop.Paths.BackupsFolder, "agripos-for-1.x.db");

        var result = ExportBack.Write(target, into);

        Assert.Equal(into, result.Path);
        Assert.Empty(result.Skipped);
        using (var file = new SqliteConnection($"Data Source={into};Mode=ReadOnly;Pooling=False"))
        {
            file.Open();
            Assert.Equal(23, SchemaInfo.UserVersion(file));
            Assert.Contains("purchases", SchemaInfo.Tables(file));
        }

        Assert.Empty(source.DifferencesFrom(FinancialSnapshot.Of(into)));
    }

    [Fact]
    public void A_partial_index_whose_filter_starts_on_a_new_line_moves_with_its_filter()
    {
        using var shop = TestShop.Create();
        AddToFile(shop, "CREATE INDEX sales_owing ON sales (customer_id)\nWHERE balance > 0");

        using var hosted = TestPostgresShop.MoveFrom(shop);

        // PostgreSQL's indexdef writes the filter inside brackets, so finding it shows that the
        // WHERE after the line break was carried over.
        Assert.Contains("WHERE (balance > ", (string?)Scalar(hosted.Target, "SELECT indexdef FROM pg_indexes WHERE indexname = 'sales_owing'"));
    }

    [Fact]
    public void A_foreign_key_resting_on_a_unique_index_of_its_own_table_is_created()
    {
        using var shop = TestShop.Create();
        AddToFile(shop,
            "CREATE TABLE bag_sizes (id INTEGER PRIMARY KEY, code TEXT NOT NULL, parent_code TEXT REFERENCES bag_sizes (code))",
            "CREATE UNIQUE INDEX bag_sizes_code ON bag_sizes (code)");

        using var hosted = TestPostgresShop.MoveFrom(shop);

        // Exactly one foreign key on bag_sizes shows that the self-reference to code was created.
        Assert.Equal(1L, Scalar(hosted.Target, "SELECT COUNT(*) FROM pg_constraint WHERE conrelid = 'bag_sizes'::regclass AND contype = 'f'"));
    }

    private static void AddToFile(TestShop shop, params string[] statements)
    {
        // Writes the statements into the shop's file in one Write call, then releases its handles
        // before the move opens the file.
        var database = shop.Open();
        database.Write(session =>
        {
            foreach (var sql in statements) session.Execute(sql);
        });
        database.ReleaseFileHandles();
    }

    /// <summary>
    /// Opens a connection per call and returns the first column of the first row, as ExecuteScalar
    /// does.
    /// </summary>
    private static object? Scalar(PostgreSqlTarget target, string sql)
    {
        using var pg = new NpgsqlConnection(target.ConnectionString);
        pg.Open();
        using var command = new NpgsqlCommand(sql, pg);
        return command.ExecuteScalar();
    }
}
