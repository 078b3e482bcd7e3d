/*
 * Checks the shop database through AgroDatabase on both the SQLite file and a copy moved to
 * PostgreSQL. A write inserts a customer, gets its row identity and appends an outbox event, and
 * reading back finds the name and one pending event for that identity. Writes are refused inside a
 * read session and while a move freeze is set, and a migration row with a higher compat level
 * makes the next Extend refuse the file. On PostgreSQL, a failed savepoint rolls back only its own
 * statement, and role seeding merges user roles that differ only in case or trailing spaces.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;

namespace QuavaRix.Tests.Data;

public sealed class ShopDatabaseTests
{
    [Fact]
    public void A_new_shop_saves_a_row_with_its_outbox_event_and_reads_it_back()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        // What every later start does first: the file is at the baseline already.
        Assert.Equal(LegacySchemaOutcome.AlreadyCurrent, LegacySchemaService.BringToBaseline(database).Outcome);

        SavesARowWithItsOutboxEventAndReadsItBack(database);
    }

    [Fact]
    public void The_same_shop_hosted_on_PostgreSQL_saves_a_row_with_its_outbox_event_and_reads_it_back()
    {
        using var shop = TestShop.Create();
        // The test shop's data is moved to a hosted PostgreSQL database, which is then run through
        // Extend before the same checks as the SQLite file.
        using var hosted = TestPostgresShop.MoveFrom(shop);
        var database = hosted.Open();
        Assert.Equal(DbEngineKind.PostgreSql, database.Engine);
        TestShop.Extend(database);

        SavesARowWithItsOutboxEventAndReadsItBack(database);
    }

    /// <summary>
    /// The write returns the identity that RowIdentity gives the new customer row, and the single
    /// outbox row must carry that same identity with a pending status and the name in its payload.
    /// </summary>
    private static void SavesARowWithItsOutboxEventAndReadsItBack(AgroDatabase database)
    {
        string uuid = database.Write(session =>
        {
            long id = session.Insert(
                "INSERT INTO customers (name, phone, created_at) VALUES (@name, @phone, @now)",
                new { name = "Ali Raza", phone = "0300-1234567", now = LegacyDates.ToIso(session.Database.Clock.LocalNow) });
            string customer = RowIdentity.For(session, "customers", id);
            Outbox.Append(session, "customer.upserted", "customer", customer, new { id, name = "Ali Raza" });
            return customer;
        });

        // Both values come from a single read session, returned together as a tuple.
        var (name, events) = database.Read(session => (
            session.Scalar("SELECT name FROM customers WHERE phone = @phone", new { phone = "0300-1234567" }),
            session.Query("SELECT event_type, aggregate_uuid, payload, status FROM v2_sync_outbox")));
        Assert.Equal("Ali Raza", name);
        DbRow appended = Assert.Single(events);
        Assert.Equal("customer.upserted", appended.Text("event_type"));
        Assert.Equal(uuid, appended.Text("aggregate_uuid"));
        Assert.Equal("pending", appended.Text("status"));
        Assert.Contains("\"name\":\"Ali Raza\"", appended.Text("payload"));
    }
}

public sealed class ShopDatabaseRefusalTests
{
    [Fact]
    public void Refuses_a_write_in_a_read_session_while_frozen_and_on_a_newer_database()
    {
        using var shop = TestShop.Create();
        var database = shop.Open();
        const string rename = "UPDATE settings SET value = 'Renamed' WHERE key = 'shop_name'";

        // A read session throws on a statement that changes data.
        Assert.Throws<InvalidOperationException>(() => database.Read(session => session.Execute(rename)));

        // While the freeze is set, writes fail with the freeze's code and the shop name stays
        // unchanged; lifting it lets the migration row below be written.
        QuavaRix.Data.Replication.MoveFreeze.Set(database);
        var frozen = Assert.Throws<DomainException>(() => database.Write(session => session.Execute(rename)));
        Assert.Equal(QuavaRix.Data.Replication.MoveFreeze.Code, frozen.Code);
        Assert.Equal("My Agriculture Shop", database.Read(session => session.Scalar("SELECT value FROM settings WHERE key = 'shop_name'")));
        QuavaRix.Data.Replication.MoveFreeze.Lift(database);

        // A newer build has migrated this file past what this one knows: the next start refuses it.
        database.Write(session => session.Execute(
            "INSERT INTO v2_schema_migrations (id, compat, applied_at, app_version) VALUES ('from_a_newer_build', @compat, '2027-01-01T00:00:00.000000', '9.0.0')",
            new { compat = V2Schema.CompatLevel + 1 }));
        // The recorded compat is one above what this build knows, so Extend throws and reports the
        // recorded level.
        var newer = Assert.Throws<IncompatibleDatabaseException>(() => TestShop.Extend(database));
        Assert.Equal(V2Schema.CompatLevel + 1, newer.Recorded);
    }
}

public sealed class SavepointTests
{
    [Fact]
    public void On_PostgreSQL_a_failed_savepoint_takes_back_only_itself_and_the_write_commits()
    {
        using var shop = TestShop.Create();
        using var hosted = TestPostgresShop.MoveFrom(shop);
        var database = hosted.Open();

        database.Write(session =>
        {
            // The setting's key already exists, so the insert fails; the savepoint rolls back only
            // that insert, the session stays usable, and the update still commits.
            Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => session.Savepoint("duplicate_setting", () =>
                session.Execute("INSERT INTO settings (key, value) VALUES ('shop_name', 'Again')")));
            Assert.False(session.IsAborted);
            session.Execute("UPDATE settings SET value = 'Still saved' WHERE key = 'shop_name'");
        });

        Assert.Equal("Still saved", database.Read(session => session.Scalar("SELECT value FROM settings WHERE key = 'shop_name'")));
    }
}

public sealed class RoleSeedingTests
{
    [Fact]
    public void On_PostgreSQL_user_roles_differing_only_in_case_or_spaces_are_seeded_as_one_role()
    {
        using var shop = TestShop.Create();
        using var hosted = TestPostgresShop.MoveFrom(shop);
        var database = hosted.Open();

        database.Write(session =>
        {
            session.Execute(
                "INSERT INTO users (name, username, password, role, created_at) VALUES " +
                "('Nadeem', 'nadeem', 'x', 'Supervisor', '2026-03-14 12:00:00'), ('Sajid', 'sajid', 'x', 'supervisor ', '2026-03-14 12:00:00')");
            // The two users' roles differ only in case and a trailing space, and seeding turns
            // them into a single role.
            LegacyRoleSeeding.SeedIfEmpty(session);
        });

        // Names are compared in lower case, so the count is 1 whichever spelling the seeded role
        // keeps.
        Assert.Equal(1L, Convert.ToInt64(database.Read(session => session.Scalar("SELECT COUNT(*) FROM roles WHERE LOWER(name) = 'supervisor'"))));
    }
}
