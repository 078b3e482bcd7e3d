using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Legacy;

/// <summary>The tail of SQLite's <c>AddMissingColumns</c> and <c>RepairOpenDataIssues</c>.</summary>
public static class LegacyOpenRepairs
{
    /// <summary>The columns the open path adds when they are missing, per table.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string[]>> RequiredColumns =
    [
        new("sale_items", ["batch_allocations", "loose_kg_per_bag"]),
        new("bank_accounts", ["account_type"]),
        new("bank_transactions", ["source_type", "source_id"]),
        new("sale_return_items", ["restock_allocations"]),
        new("expenses", ["reference_id", "reference_type"]),
        new("customers", ["customer_type", "shop_name", "linked_supplier_id"]),
        new("suppliers", ["linked_customer_id", "linked_shop_id"]),
        new("products", ["wholesale_price", "parchoon_price", "bag_weight_kg"]),
        new("wholesale_sale_items", ["loose_kg_per_bag"]),
        new("sales", ["payment_mode"]),
        new("wholesale_sales", ["payment_mode"]),
        new("ledgers", ["payment_mode"]),
    ];

    /// <summary>The type each repaired column takes, where it is not the default.</summary>
    public static readonly IReadOnlyDictionary<string, string> ColumnTypes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["wholesale_price"] = "REAL NOT NULL DEFAULT 0",
            ["parchoon_price"] = "REAL NOT NULL DEFAULT 0",
            ["loose_kg_per_bag"] = "REAL",
            ["bag_weight_kg"] = "REAL NOT NULL DEFAULT 0",
            ["payment_mode"] = "TEXT DEFAULT 'Cash'",
            ["account_type"] = "TEXT NOT NULL DEFAULT 'bank'",
        };

    /// <summary>The type a repaired column takes. Matches the host's fallback: a missing <c>_id</c> column is an <c>INTEGER</c>.</summary>
    public static string TypeFor(string column) =>
        ColumnTypes.TryGetValue(column, out var type) ? type : column.EndsWith("_id", StringComparison.Ordinal) ? "INTEGER" : "TEXT";

    /// <summary>Add the missing columns and apply the targeted data repairs for a single-counter file.</summary>
    public static IReadOnlyList<string> Run(DbSession session) =>
        Run(session, LegacyLineage.SingleCounter);

    /// <summary>Add the missing columns and apply the targeted data repairs for the given lineage, in the host's order.</summary>
    public static IReadOnlyList<string> Run(DbSession session, LegacyLineage lineage)
    {
        var journal = new LegacyJournal();
        Run(session, journal, lineage);
        return journal.Warnings;
    }

    /// <summary>
    /// Steps run in a fixed order: columns, then tables, then the expense repair. The per-counter
    /// rebuild runs last, and only for multi-counter files.
    /// </summary>
    internal static void Run(DbSession session, LegacyJournal journal, LegacyLineage lineage = LegacyLineage.SingleCounter)
    {
        VerifySchema(session, journal);
        VerifyTables(session, journal, lineage);
        RepairNonCashExpenses(session, journal);
        if (lineage == LegacyLineage.MultiCounter)
        {
            RepairDayBookPerCounter(session, journal);
        }
    }

    internal static void VerifySchema(DbSession session, LegacyJournal journal)
    {
        journal.Step("verifySchema");
        foreach (var (table, columns) in RequiredColumns)
        {
            // Each table is wrapped on its own, so a failure on one table is logged and the
            // remaining tables are still checked.
            LegacySql.Try(session, journal, "verifySchema", () =>
            {
                // The table name is interpolated directly, which is acceptable only because it
                // comes from the fixed RequiredColumns list.
                var existing = LegacySql.Query(session, $"PRAGMA table_info({table})")
                    .Select(r => (string)r["name"]!)
                    .ToHashSet(StringComparer.Ordinal);
                // A table that does not exist yields no rows and is left alone.
                if (existing.Count == 0)
                {
                    return;
                }

                foreach (var column in columns)
                {
                    if (!existing.Contains(column))
                    {
                        // TypeFor gives, for example, "linked_supplier_id" → INTEGER, "shop_name"
                        // → TEXT, and "payment_mode" → "TEXT DEFAULT 'Cash'".
                        LegacySql.Execute(session, $"ALTER TABLE {table} ADD COLUMN {column} {TypeFor(column)}");
                    }
                }
            });
        }
    }

    /// <summary>
    /// The tables the open path creates when a single-counter file lacks them.
    /// </summary>
    public static readonly IReadOnlyList<string> VerifiedTables =
    [
        LegacyDdl.CreateRecoveryPromises,
        LegacyDdl.CreateCreditScoreResets,
        LegacyDdl.CreateDayBook,
        LegacyDdl.CreateAuditLog,
        LegacyDdl.CreateRoles,
        LegacyDdl.CreateRolePermissions,
        LegacyDdl.CreateBookings,
        LegacyDdl.CreateBookingItems,
        LegacyDdl.CreateBookingLiftings,
        LegacyDdl.CreatePartySettlements,
        LegacyDdl.CreateCheques,
        LegacyDdl.CreateBankAccounts,
        LegacyDdl.CreateBankTransactions,
    ];

    /// <summary>
    /// QuavaRixSoftware's copy of <see cref="VerifiedTables"/>: <c>day_book</c> is the multi-counter
    /// shape, and <c>cheques</c> comes after the two bank tables.
    /// </summary>
    public static readonly IReadOnlyList<string> MultiCounterVerifiedTables =
    [
        LegacyDdl.CreateRecoveryPromises,
        LegacyDdl.CreateCreditScoreResets,
        LegacyDdl.CreateDayBookMultiCounter,
        LegacyDdl.CreateAuditLog,
        LegacyDdl.CreateRoles,
        LegacyDdl.CreateRolePermissions,
        LegacyDdl.CreateBookings,
        LegacyDdl.CreateBookingItems,
        LegacyDdl.CreateBookingLiftings,
        LegacyDdl.CreatePartySettlements,
        LegacyDdl.CreateBankAccounts,
        LegacyDdl.CreateBankTransactions,
        LegacyDdl.CreateCheques,
    ];

    internal static void VerifyTables(DbSession session, LegacyJournal journal,
        LegacyLineage lineage = LegacyLineage.SingleCounter)
    {
        journal.Step("verifyTables");
        // The multi-counter list creates day_book in its per-counter shape and places cheques
        // after the bank tables.
        var tables = lineage == LegacyLineage.MultiCounter ? MultiCounterVerifiedTables : VerifiedTables;
        foreach (var sql in tables)
        {
            // Each statement is tried on its own, so one failed CREATE does not stop the rest.
            LegacySql.Try(session, journal, "verifyTables", () => LegacySql.Execute(session, sql));
        }
    }

    /// <summary>Re-classify write-offs and opening balances as non-cash.</summary>
    public static IReadOnlyList<string> RepairNonCashExpenses(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var journal = new LegacyJournal();
        RepairNonCashExpenses(session, journal);
        return journal.Warnings;
    }

    internal static void RepairNonCashExpenses(DbSession session, LegacyJournal journal)
    {
        journal.Step("repairNonCashExpenses");
        LegacySql.Try(session, journal, "repairNonCashExpenses", () =>
        {
            // Only rows that are null or 'Cash' are changed. Rows with any other mode keep it, and
            // running this again changes nothing.
            LegacySql.Update(
                session,
                "expenses",
                [new KeyValuePair<string, object?>("payment_mode", "Other")],
                "category IN ('Write-off', 'Opening Balance') AND (payment_mode IS NULL OR payment_mode = 'Cash')");
        });
    }

    /// <summary>Copies the old <c>day_book</c> rows into the per-counter table, each under the counter <c>'Counter'</c>.</summary>
    internal static readonly string DayBookPerCounterCopy =
        """
          INSERT INTO day_book
            (id, book_date, counter_name, opening_cash, counted_cash,
             bank_deposit, notes, opened_at, opened_by, closed_at, closed_by)
          SELECT id, book_date, 'Counter', opening_cash, counted_cash,
                 bank_deposit, notes, opened_at, opened_by, closed_at, closed_by
          FROM day_book_old
""".ReplaceLineEndings("\n");

    /// <summary>
    /// Rebuilds a <c>day_book</c> that has no <c>counter_name</c> column into the multi-counter shape.
    /// A database with no <c>day_book</c> at all is left alone, and a failed rebuild is rolled back.
    /// </summary>
    internal static void RepairDayBookPerCounter(DbSession session, LegacyJournal journal)
    {
        journal.Step("repairDayBookPerCounter");
        LegacySql.Try(session, journal, "repairDayBookPerCounter", () =>
        {
            var columns = LegacySql.Query(session, "PRAGMA table_info(day_book)");
            // The rebuild is skipped when there is no day_book or when it already has
            // counter_name. This makes a second open a no-op.
            if (columns.Count == 0 || columns.Any(r => (string)r["name"]! == "counter_name"))
            {
                return;
            }

            // The savepoint ties the rename, create, copy and drop together, so a failure cannot
            // leave day_book_old behind without a day_book.
            LegacySql.Execute(session, "SAVEPOINT legacy_day_book_per_counter");
            try
            {
                LegacySql.Execute(session, "ALTER TABLE day_book RENAME TO day_book_old");
                LegacySql.Execute(session, LegacyDdl.CreateDayBookMultiCounter);
                // Ids are copied as they are, so rows that refer to day_book ids still match.
                // Every old row is placed under 'Counter'.
                LegacySql.Execute(session, DayBookPerCounterCopy);
                LegacySql.Execute(session, "DROP TABLE day_book_old");
                LegacySql.Execute(session, "RELEASE legacy_day_book_per_counter");
            }
            catch (SqliteException)
            {
                // ROLLBACK TO undoes the work but leaves the savepoint open. The RELEASE that
                // follows removes it.
                LegacySql.Execute(session, "ROLLBACK TO legacy_day_book_per_counter");
                LegacySql.Execute(session, "RELEASE legacy_day_book_per_counter");
                // The exception is rethrown so the surrounding Try records the failure as a
                // warning.
                throw;
            }
        });
    }
}
