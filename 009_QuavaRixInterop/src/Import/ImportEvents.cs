using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Interop.Import;

/// <summary>
/// The Outbox events the importers write on commit. The payload field names and the
/// aggregate strings are the Outbox's contract with every device that drains it.
/// </summary>
public static class ImportEvents
{
    /// <summary>The event written once an import has been committed.</summary>
    public const string ImportCompletedEvent = "import.completed";

    /// <summary>The aggregate an import's completion event belongs to.</summary>
    public const string Aggregate = "import";

    /// <summary>
    /// Writes a product.upserted event for a product an import created or changed: the
    /// product's snapshot with its category's uuid, and its opening batch when there is one.
    /// Returns the product's uuid.
    /// </summary>
    internal static string ProductImported(DbSession s, long productId, string change, long? openingBatchId)
    {
        var product = Snapshot(s, "products", productId)
            ?? throw new InvalidOperationException($"Product {productId} vanished inside its own transaction.");
        // A category id pointing at no row sends a null uuid rather than asking RowIdentity for a
        // missing row.
        product["category_uuid"] = product["category_id"] is long categoryId
            && s.Scalar("SELECT 1 FROM categories WHERE id = @categoryId", new { categoryId }) is not null
                ? RowIdentity.For(s, "categories", categoryId)
                : null;
        var batch = openingBatchId is { } b ? Snapshot(s, "product_batches", b) : null;
        // Snapshot always sets "uuid", so this cast does not see a missing key.
        var uuid = (string)product["uuid"]!;
        Outbox.Append(s, "product.upserted", "product", uuid,
            new { change, product, openingBatch = batch });
        return uuid;
    }

    /// <summary>Writes the event that records a finished import: its counts, its failures
    /// and the outcome of every row.</summary>
    internal static void Completed(DbSession s, ImportEntity entity, string fileName, ImportResult result,
        IReadOnlyList<ImportedRow> rows)
    {
        // Any entity other than product or customer is reported as suppliers.
        var table = entity switch
        {
            ImportEntity.Product => "products",
            ImportEntity.Customer => "customers",
            _ => "suppliers",
        };
        // The id comes from the database clock, so each completion event has its own aggregate id.
        Outbox.Append(s, ImportCompletedEvent, Aggregate, Ids.New(s.Database.Clock.Now),
            new
            {
                entity = table,
                fileName,
                inserted = result.Inserted,
                updated = result.Updated,
                skipped = result.Skipped,
                failed = result.Failed,
                failures = result.Failures,
                rows = rows.Select(r => new
                {
                    excelRow = r.ExcelRow,
                    outcome = r.Outcome,
                    id = r.Id,
                    uuid = r.Uuid,
                }).ToList(),
            });
    }

    /// <summary>
    /// The row as a map of every column's value (a REAL's double converted with
    /// Dec.FromReal), plus the row's uuid, since a local id means nothing off this device.
    /// </summary>
    private static Dictionary<string, object?>? Snapshot(DbSession s, string table, long id)
    {
        // The table name is quoted, not bound, since SQL parameters cannot name a table.
        var row = s.QuerySingleOrDefault("SELECT * FROM " + TableDigest.Quote(table) + " WHERE id = @id",
            new { id });
        if (row is null) return null;
        var snapshot = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var column in row.Columns)
        {
            // DBNull becomes null so the payload serialises an absent value rather than a DBNull
            // object.
            snapshot[column] = row.Raw(column) switch
            {
                null or DBNull => null,
                double d => Dec.FromReal(d),
                var other => other,
            };
        }
        // Added after the columns, so it overrides any uuid column the table holds.
        snapshot["uuid"] = RowIdentity.For(s, table, id);
        return snapshot;
    }
}
