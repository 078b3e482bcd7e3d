using QuavaRix.Data;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Catalog;

/// <summary>
/// Outbox payload shaping for the catalog's own surface. Payloads are self-contained and carry
/// the row uuids the importing peer needs, because the local integer keys never cross the line.
/// </summary>
public static class CatalogEvents
{
    // ── Event names ──────────────────────────────────────────────────────────────

    public const string ProductUpsertedEvent = "product.upserted";

    /// <summary>
    /// Event names are kept as constants so writers and importers cannot spell them differently.
    /// </summary>
    public const string CategoryUpsertedEvent = "category.upserted";

    public const string CategoryDeletedEvent = "category.deleted";

    // ── Products ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// One product write, in full as it stands after the write. <c>category_uuid</c> rides along
    /// so a peer can assign the product without ever having seen a category id.
    /// </summary>
    public static void ProductUpserted(DbSession session, long productId, string change)
    {
        // The snapshot is taken after the write in the same transaction, so the payload shows the
        // row as it was committed.
        var row = RowPayload.Snapshot(session, "products", productId)
            ?? throw new InvalidOperationException($"Product {productId} vanished inside its own transaction.");

        // category_id may be null or may point at a category that has since been deleted; both
        // cases send category_uuid as null rather than a uuid for a row that is gone.
        var categoryId = row["category_id"];
        row["category_uuid"] = categoryId is long id
            && session.Scalar("SELECT 1 FROM categories WHERE id = @categoryId", new { categoryId = id }) is not null
            ? RowIdentity.For(session, "categories", id)
            : null;

        // The outbox key is the product's uuid, never its local id, which means nothing to a peer.
        Outbox.Append(session, ProductUpsertedEvent, "product", (string)row["uuid"],
            new { change, product = row });
    }

    // ── Categories ───────────────────────────────────────────────────────────────

    public static void CategoryUpserted(DbSession session, long categoryId, string change)
    {
        // Throwing here rolls back the calling write, so a category never changes without its
        // event.
        var row = RowPayload.Snapshot(session, "categories", categoryId)
            ?? throw new InvalidOperationException($"Category {categoryId} vanished inside its own transaction.");

        // The whole row is sent, so a peer can rebuild the category without having seen any
        // earlier event.
        Outbox.Append(session, CategoryUpsertedEvent, "category", (string)row["uuid"],
            new { change, category = row });
    }

    /// <summary>A category went away.</summary>
    public static void CategoryDeleted(DbSession session, long categoryId, string uuid, string name) =>
        Outbox.Append(session, CategoryDeletedEvent, "category", uuid,
            new { deleted = new { id = categoryId, uuid, name } });
}

/// <summary>Vocabulary shared by the screens and the import sheet — values stored as printed.</summary>
public static class CatalogReference
{
    /// <summary>Dart <c>CatalogReference.unitTypes</c> — the order is the deck's.</summary>
    public static readonly IReadOnlyList<string> UnitTypes =
        ["ML", "Liter", "Gram", "Kg", "Bottle", "Can", "Box", "Bag", "Pkt", "Nos", "Bundle"];

    /// <summary>Dart <c>CatalogReference.productTypes</c> — the CIB and Rural Pesticide Rules list.</summary>
    public static readonly IReadOnlyList<string> ProductTypes =
    [
        "Pesticide", "Insecticide", "Herbicide", "Fungicide", "Acaricide / Miticide", "Nematicide",
        "Rodenticide", "Molluscicide", "Fumigant", "Bio-pesticide", "Fertilizer", "Micronutrient",
        "Organic Fertilizer", "Soil Conditioner", "Plant Growth Regulator", "Seed",
        "Adjuvant / Surfactant", "Sprayer & Equipment", "Agricultural Tool", "Other",
    ];

    /// <summary>Dart <c>CatalogReference.formulationTypes</c>.</summary>
    public static readonly IReadOnlyList<string> FormulationTypes =
    [
        "EC", "EW", "SC", "SE", "ZC", "ZW", "CS", "ME", "OD", "SL", "AS", "UL", "OL", "WP", "WG", "SG",
        "SP", "DP", "GR", "MG", "TB", "FS", "DS", "WS", "LS", "RB", "GB", "FU", "GE", "AE", "PA", "Other",
    ];

    /// <summary>
    /// The compliance fields a product's form leaves blank — the three the CIB and the Rural
    /// Pesticide Rules require before the Inspection Sales Register and the Pesticide Transaction
    /// Register can carry the product's row (`DL-CPRG-1`). Each is the register column it
    /// populates: Product Type, Registration Number, Technical Name.
    ///
    /// <para><b>A completeness gap, not a blocker</b> — a lot of stock is imported before its
    /// paperwork is to hand, and a shop holds those registers for years. The product saves either
    /// way; the caller surfaces the gap and the registers carry the hole until it is filled.</para>
    /// </summary>
    public static IReadOnlyList<string> MissingCompliance(string? productType, string? registrationNo, string? technicalName) =>
        [
            .. (string.IsNullOrWhiteSpace(productType) ? ["Product Type"] : Array.Empty<string>()),
            .. (string.IsNullOrWhiteSpace(registrationNo) ? ["Registration Number"] : Array.Empty<string>()),
            .. (string.IsNullOrWhiteSpace(technicalName) ? ["Technical Name"] : Array.Empty<string>()),
        ];

    /// <summary>The warning for the fields <see cref="MissingCompliance"/> found blank, or <c>null</c> when none are.</summary>
    public static string? MissingComplianceText(IReadOnlyList<string> missing) =>
        missing.Count == 0
            ? null
            : $"Not filled: {string.Join(", ", missing)}. The product saves without {(missing.Count == 1 ? "it" : "them")}, but the inspector's registers will show the gap.";

    /// <summary>
    /// Dart <c>CatalogReference.formulationName</c>: a code off the list → its words; an outside one
    /// stands for itself (the register prints it as found).
    /// </summary>
    public static string FormulationName(string code) => code switch
    {
        "EC" => "Emulsifiable Concentrate",
        "EW" => "Emulsion, Oil in Water",
        "SC" => "Suspension Concentrate",
        "SE" => "Suspo-emulsion",
        "ZC" => "Mixed Capsule + Suspension",
        "ZW" => "Mixed Capsule + Emulsion",
        "CS" => "Capsule Suspension",
        "ME" => "Micro-emulsion",
        "OD" => "Oil Dispersion",
        "SL" => "Soluble Liquid",
        "AS" => "Aqueous Solution",
        "UL" => "Ultra Low Volume Liquid",
        "OL" => "Oil Miscible Liquid",
        "WP" => "Wettable Powder",
        "WG" => "Water Dispersible Granule",
        "SG" => "Soluble Granule",
        "SP" => "Soluble Powder",
        "DP" => "Dustable Powder",
        "GR" => "Granule",
        "MG" => "Micro Granule",
        "TB" => "Tablet",
        "FS" => "Flowable Concentrate for Seed Treatment",
        "DS" => "Powder for Dry Seed Treatment",
        "WS" => "Water Dispersible Powder (Seed Slurry)",
        "LS" => "Solution for Seed Treatment",
        "RB" => "Ready-to-use Bait",
        "GB" => "Granular Bait",
        "FU" => "Smoke Generator / Fumigant",
        "GE" => "Gas Generating Product",
        "AE" => "Aerosol Dispenser",
        "PA" => "Paste",
        "Other" => "Write it yourself",
        _ => code,
    };
}
