using QuavaRix.Core;
using QuavaRix.Data.Engines;

namespace QuavaRix.Data.Replication;

/// <summary>Creates the cloud-side objects of two-way sync that
/// Postgres migration 2026_10_21_000001_two_way_writer adds. Every statement
/// is idempotent, so it may be run again safely.</summary>
public static class TwoWaySchema
{
    /// <summary>
    /// This must match the id of the Postgres migration. RecordCompat inserts it with ON CONFLICT
    /// DO NOTHING, so changing it would record a second migration row.
    /// </summary>
    public const string TwoWayLedgerId = "2026_10_21_000001_two_way_writer";

    /// <summary>
    /// The compat number stored with the migration row. Because the insert never updates, an
    /// existing row keeps the compat number it was first recorded with.
    /// </summary>
    public const int TwoWayCompat = 4;

    /// <summary>The device-side held table: one row per (table,
    /// identity of the image), never synced (plan §5.2).</summary>
    public const string HeldTable = "v2_sync_held";

    /// <summary>The writers table (plan §2.5/§4.1), the issues table
    /// (§5.4c), the change log and the held table.</summary>
    public const string Ddl = """
CREATE TABLE IF NOT EXISTS v2_writers (
  writer bigint NOT NULL PRIMARY KEY,
  kind text NOT NULL,
  branch_id bigint NOT NULL DEFAULT 1,
  device_id text,
  machine_id text,
  install_id text,
  label text,
  invoice_prefix text,
  drawer_name text,
  created_at text NOT NULL,
  retired_at text
);
CREATE TABLE IF NOT EXISTS v2_sync_issues (
  id text NOT NULL PRIMARY KEY,
  kind text NOT NULL,
  state text NOT NULL DEFAULT 'open',
  branch_id bigint,
  writer bigint,
  origin_txn text,
  subject_table text,
  subject_id text,
  title text NOT NULL,
  details text,
  created_at text NOT NULL,
  updated_at text NOT NULL,
  resolved_at text,
  resolved_by bigint,
  resolution text
);
CREATE INDEX IF NOT EXISTS v2_idx_sync_issues_state ON v2_sync_issues (state, created_at);
CREATE TABLE IF NOT EXISTS v2_sync_changes (
  txn text NOT NULL PRIMARY KEY,
  ord bigint NOT NULL,
  writer bigint NOT NULL,
  created_at text NOT NULL,
  payload text NOT NULL,
  matched_seq bigint,
  outcome text
);
CREATE INDEX IF NOT EXISTS v2_idx_sync_changes_open ON v2_sync_changes (matched_seq, ord);
CREATE TABLE IF NOT EXISTS v2_sync_held (
  tbl text NOT NULL,
  ident text NOT NULL,
  seq bigint NOT NULL,
  image text,
  PRIMARY KEY (tbl, ident)
)
""";

    /// <summary>
    /// Running this on a database that already has the tables leaves them as they are. CREATE IF
    /// NOT EXISTS does not change an existing table to a new column layout.
    /// </summary>
    public static void Ensure(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Checked before any DDL runs, because the statements use Postgres types such as bigint.
        if (session.Engine != DbEngineKind.PostgreSql)
        {
            throw new NotSupportedException(
                "Two-way sync needs the shop's database on PostgreSQL (D-2026-10-19-3).");
        }

        // The DDL is split into statements that run one at a time through the session, so they
        // share the caller's write.
        foreach (var statement in V2Schema.SplitStatements(Ddl))
        {
            session.Execute(statement, null);
        }
    }

    /// <summary>Record the two-way migration with its compat number in
    /// <c>v2_schema_migrations</c>, unless it is already recorded.</summary>
    internal static void RecordCompat(DbSession session)
    {
        // This uses the current local time from the clock, not UTC, and app_version is left NULL.
        session.Execute("""
            INSERT INTO v2_schema_migrations (id, compat, applied_at, app_version)
            VALUES (@id, @compat, @now, NULL)
            ON CONFLICT (id) DO NOTHING
            """, new
            {
                id = TwoWayLedgerId,
                compat = TwoWayCompat,
                now = QuavaRix.Core.LegacyDates.ToIso(session.Database.Clock.LocalNow),
            });
    }
}
