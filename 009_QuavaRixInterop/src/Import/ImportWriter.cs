using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Stock;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Interop.Import;

/// <summary>
/// What one row of a file ended up as: where it was, what happened to it,
/// and the id and identity it ended up with.
/// </summary>
public sealed record ImportedRow(int ExcelRow, string Outcome, long? Id, string? Uuid);

/// <summary>
/// The writes behind an import. Decisions — what counts as duplicate, what
/// counts as fixable — were all made in <see cref="ImportParser"/>; what is
/// left here is applying them, one transaction per row.
///
/// <para>A row that the database refuses throws, which rolls that row back
/// and moves on: a failed row leaves nothing behind, not a half-made product
/// and not a half-made stock batch.</para>
/// </summary>
internal static class ImportWriter
{
    public static ImportResult WriteProducts(
        AgroDatabase database, ImportPreview<ProductImport> preview, List<ImportedRow> log,
        long? userId = null)
    {
        int inserted = 0, updated = 0, skipped = 0, failed = 0;
        var errors = new List<string>();

        foreach (var row in preview.Rows)
        {
            // A row with errors, or with no model, is counted as failed without touching the
            // database, and its log entry has no id.
            if (row.Status == RowStatus.Error || row.Model is null)
            {
                failed++;
                log.Add(new ImportedRow(row.ExcelRow, "failed", null, null));
                continue;
            }
            // A duplicate is written only when its chosen action is Update; any other choice
            // counts it as skipped, and the log keeps the existing id.
            if (row.Status == RowStatus.Duplicate && row.Action != DuplicateAction.Update)
            {
                skipped++;
                log.Add(new ImportedRow(row.ExcelRow, "skipped", row.ExistingId, null));
                continue;
            }

            var model = row.Model;
            try
            {
                if (row.Status == RowStatus.Duplicate)
                {
                    var audited = database.Write(s =>
                    {
                        var updatedRows = UpdateProduct(s, row.ExistingId!.Value, model);
                        // If the product was deleted after the preview, the update touches no row
                        // and no audit event is written for it.
                        if (updatedRows is 0) return (0, (string?)null);

                        return (updatedRows, ImportEvents.ProductImported(s,
                            row.ExistingId!.Value, "import_updated", null));
                    });
                    // The update and its audit event share one transaction, so an updated row
                    // always has its event.
                    var (affected, uuid) = audited;

                    if (affected is 0)
                    {
                        failed++;
                        errors.Add($"Row {row.ExcelRow}: the product it would update no longer exists");
                        log.Add(new ImportedRow(row.ExcelRow, "failed", row.ExistingId, null));
                    }
                    else
                    {
                        updated++;
                        log.Add(new ImportedRow(row.ExcelRow, "updated", row.ExistingId, uuid));
                    }
                    continue;
                }

                var (id, identity) = database.Write(s =>
                {
                    var productId = InsertProduct(s, model);
                    // The opening batch is written in the same transaction
                    // as the product it belongs to.
                    long? batchId = model.Quantity > 0
                        ? InsertOpeningBatch(s, productId, model, userId)
                        : null;
                    // The audit event and its identity value are written in the same transaction
                    // as the product and its batch.
                    return (productId, ImportEvents.ProductImported(s, productId, "imported", batchId));
                });

                inserted++;
                log.Add(new ImportedRow(row.ExcelRow, "inserted", id, identity));
            }
            catch (SqliteException ex)
            {
                failed++;
                errors.Add($"Row {row.ExcelRow}: {Message(ex)}");
                log.Add(new ImportedRow(row.ExcelRow, "failed", row.ExistingId, null));
            }
        }

        return new ImportResult(inserted, updated, skipped, failed, errors);
    }

    private static long InsertProduct(DbSession s, ProductImport p)
    {
        // One timestamp is used for both created_at and updated_at, so a new product starts with
        // the two equal.
        var now = s.Database.Clock.LocalNow.ToIso();
        var id = s.Insert(
            """
            INSERT INTO products (name, name_urdu, company, category_id, barcode, product_type, registration_no, technical_name,
              formulation_type, unit_type, quantity, min_quantity, sale_price, dealer_price, wholesale_price, parchoon_price,
              bag_weight_kg, batch_number, expiry_date, purchase_price, image_path, description, is_active, created_at, updated_at)
            VALUES (@Name, NULL, @Company, @CategoryId, @Barcode, @ProductType, @RegistrationNo, @TechnicalName,
              @FormulationType, @UnitType, @quantity, @minQuantity, @salePrice, @creditPrice, @wholesalePrice, @parchoonPrice,
              @bagWeight, @BatchNumber, @expiry, @purchasePrice, NULL, @Description, 1, @now, @now)
            """,
            new
            {
                p.Name, p.Company, p.CategoryId, p.Barcode, p.ProductType,
                p.RegistrationNo, p.TechnicalName, p.FormulationType, p.UnitType,
                p.BatchNumber, p.Description,
                quantity = p.Quantity.ToReal(),
                minQuantity = p.MinQuantity.ToReal(),
                salePrice = p.SalePrice.ToReal(),
                creditPrice = p.CreditPrice.ToReal(),
                wholesalePrice = p.WholesalePrice.ToReal(),
                parchoonPrice = p.ParchoonPrice.ToReal(),
                bagWeight = p.BagWeightKg.ToReal(),
                expiry = p.ExpiryDate?.ToDateOnly(),
                purchasePrice = p.PurchasePrice.ToReal(),
                now,
            });
        // An identity row is created for the new product inside the same transaction, before the
        // audit event reads it.
        RowIdentity.For(s, "products", id);
        return id;
    }

    /// <summary>
    /// The opening-stock batch an imported product row becomes, recorded
    /// through <see cref="OpeningStock.Record"/>.
    /// </summary>
    private static long InsertOpeningBatch(
        DbSession s, long productId, ProductImport p, long? userId) =>
        OpeningStock.Record(
            s, productId, p.Quantity, p.PurchasePrice,
            p.UnitType ?? string.Empty, p.BagWeightKg, DartText.Trim(p.BatchNumber),
            p.ExpiryDate, userId, s.Database.Clock.LocalNow.ToIso(),
            "Opening Stock (Import)").Value.BatchId;

    /// <summary>
    /// A whole number while the size is one, so "40" and "40.0" give the
    /// same label.
    /// </summary>
    internal static string PackSize(decimal bagWeightKg)
    {
        // The check runs on the converted real value, so 40 and 40.0 both give "40 Kg", while 12.5
        // gives "12.5 Kg".
        var kg = bagWeightKg.ToReal();
        return kg % 1 == 0 ? $"{(long)kg} Kg" : $"{kg.ToDartString()} Kg";
    }

    // Returns the rows changed; zero means the product has gone since the
    // preview.
    private static int UpdateProduct(DbSession s, long id, ProductImport p) =>
        // [quantity] and [image_path] are not here: an update may correct what
        // a product is, never how much of it there is or its saved image.
        // A blank category keeps the product's own one.
        s.Execute(
            """
            UPDATE products SET name = @Name, company = @Company, category_id = COALESCE(@CategoryId, category_id), barcode = @Barcode,
              product_type = @ProductType, registration_no = @RegistrationNo, technical_name = @TechnicalName,
              formulation_type = @FormulationType, unit_type = @UnitType, min_quantity = @minQuantity, sale_price = @salePrice,
              dealer_price = @creditPrice, bag_weight_kg = @bagWeight, purchase_price = @purchasePrice, description = @Description,
              updated_at = @now
            WHERE id = @id
            """,
            new
            {
                p.Name, p.Company, p.CategoryId, p.Barcode, p.ProductType,
                p.RegistrationNo, p.TechnicalName, p.FormulationType, p.UnitType,
                p.Description,
                minQuantity = p.MinQuantity.ToReal(),
                salePrice = p.SalePrice.ToReal(), creditPrice = p.CreditPrice.ToReal(),
                bagWeight = p.BagWeightKg.ToReal(),
                purchasePrice = p.PurchasePrice.ToReal(),
                now = s.Database.Clock.LocalNow.ToIso(), id,
            });

    public static ImportResult WriteCustomers(
        AgroDatabase database, PartyActor actor, ImportPreview<CustomerForm> preview,
        List<ImportedRow> log)
    {
        // Through the repository rather than a bare [INSERT].
        var customers = new CustomerRepository(database);
        return WriteParties(database, preview, log, "customers", "customer",
            form => customers.Insert(actor, form),
            (id, form) => customers.UpdateImportedFields(actor, id, form));
    }

    public static ImportResult WriteSuppliers(
        AgroDatabase database, PartyActor actor, ImportPreview<SupplierForm> preview,
        List<ImportedRow> log)
    {
        // Through the repository rather than a bare [INSERT].
        var suppliers = new SupplierRepository(database);
        return WriteParties(database, preview, log, "suppliers", "supplier",
            form => suppliers.Insert(actor, form),
            (id, form) => suppliers.UpdateImportedFields(actor, id, form));
    }

    /// <summary>
    /// The party counterpart to the product writer above: each row through
    /// its own repository, with a failure taking out that row alone. No stock
    /// row is touched.
    /// </summary>
    private static ImportResult WriteParties<TForm>(
        AgroDatabase database, ImportPreview<TForm> preview, List<ImportedRow> log,
        string table, string noun,
        Func<TForm, long> insert, Func<long, TForm, int> update) where TForm : class
    {
        int inserted = 0, updated = 0, skipped = 0, failed = 0;
        var errors = new List<string>();

        foreach (var row in preview.Rows)
        {
            if (row.Status == RowStatus.Error || row.Model is null)
            {
                failed++;
                log.Add(new ImportedRow(row.ExcelRow, "failed", null, null));
                continue;
            }
            if (row.Status == RowStatus.Duplicate && row.Action != DuplicateAction.Update)
            {
                skipped++;
                log.Add(new ImportedRow(row.ExcelRow, "skipped", row.ExistingId, null));
                continue;
            }

            try
            {
                if (row.Status == RowStatus.Duplicate)
                {
                    // ExistingId is non-null here because a Duplicate status carries it; update
                    // returns the rows changed, so zero means the row is gone.
                    var affected = update(row.ExistingId!.Value, row.Model);
                    if (affected is 0)
                    {
                        // Gone since the preview: say so rather than counting a
                        // write that touched no row.
                        failed++;
                        errors.Add($"Row {row.ExcelRow}: the {noun} it would update no longer exists");
                        log.Add(new ImportedRow(row.ExcelRow, "failed", row.ExistingId, null));
                    }
                    else
                    {
                        updated++;
                        // The uuid is read after the update in a separate call, so a failure there
                        // escapes the catch below unless it is a SqliteException.
                        log.Add(new ImportedRow(row.ExcelRow, "updated", row.ExistingId, Uuid(database, table, row.ExistingId!.Value)));
                    }
                    continue;
                }

                var id = insert(row.Model);
                inserted++;
                log.Add(new ImportedRow(row.ExcelRow, "inserted", id, Uuid(database, table, id)));
            }
            catch (Exception ex) when (ex is SqliteException or DomainException)
            {
                // A refusal by the repository is one row's complaint like any
                // other.
                failed++;
                errors.Add($"Row {row.ExcelRow}: {Message(ex)}");
                log.Add(new ImportedRow(row.ExcelRow, "failed", row.ExistingId, null));
            }
        }

        return new ImportResult(inserted, updated, skipped, failed, errors);
    }

    private static string Uuid(AgroDatabase database, string table, long id) =>
        database.Read(s => RowIdentity.Peek(s, table, id))
        ?? database.Write(s => RowIdentity.For(s, table, id));

    /// <summary>
    /// A SQLite unique-constraint hit is phrased for database people; this
    /// collapses it to what the trader needs to know.
    /// </summary>
    internal static string Message(Exception e)
    {
        var text = e.Message;
        // The check is case-sensitive and applies only to SqliteException; any other message is
        // returned trimmed, as it stands.
        if (e is SqliteException && text.Contains("UNIQUE", StringComparison.Ordinal))
            return text.Contains("barcode", StringComparison.Ordinal)
                ? "that barcode is already used by another product"
                : "a record with the same unique value already exists";
        return text.Trim();
    }
}
