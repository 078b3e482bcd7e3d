/*
 * Holds the fixed wording for the import picker and its preview, as constants plus three methods
 * that vary by entity or row. Title builds the heading from the entity's label, and Notes picks
 * one of two four-note lists. RowTitle heads a preview row: an unread row gets a fixed phrase
 * whatever its name, and a row with a null or empty name falls back to its Excel row number, such
 * as "Row 7". Nothing here holds state, so calls can come in any order.
 */
namespace QuavaRix.Interop.Import;

/// <summary>
/// The words the import picker and its preview say, gathered in one place.
/// </summary>
public static class ImportTexts
{
    public const string TemplateTitle = "Start from the template";

    public const string TemplateText =
        "The template has the right columns already in place, with one example row showing " +
        "how a date and a number should look. Fill in your own rows underneath and delete " +
        "the example.";

    public const string NextTitle = "What happens next";
    public const string FailuresTitle = "What did not go in";

    /// <summary>
    /// This text says rows that went in earlier will show as existing, which matches the Notes line
    /// about items already on file being shown separately, so the two should be changed together.
    /// </summary>
    public const string FailuresText =
        "Fix these rows in your file and import it again — the rows that already went in " +
        "will show as existing.";

    /// <summary>
    /// The label is lowercased with the invariant culture, so the result does not change with the
    /// user's locale.
    /// </summary>
    public static string Title(ImportEntity entity) =>
        $"Import {ImportEntities.Label(entity).ToLowerInvariant()} from Excel";

    /// <summary>
    /// Only ImportEntity.Product gets the catalogue notes, and every other entity value gets the
    /// second list, which speaks of a balance owed. The first two notes are the same text in both
    /// lists, so a change to either has to be made twice.
    /// </summary>
    public static IReadOnlyList<string> Notes(ImportEntity entity) => entity == ImportEntity.Product
    ? [
        "Nothing is saved until you have seen the list and pressed Import.",
        "Column order does not matter, and spare columns are ignored — an exported stock " +
            "report can be edited and fed straight back in.",
        "Anything already in your catalogue is shown separately, and you choose row by row " +
            "whether to leave it alone or update it. Updating changes the details, never the " +
            "stock.",
        "Opening quantity becomes real stock you can sell, under batch number OPENING unless " +
            "you give one."
    ]
    : [
        "Nothing is saved until you have seen the list and pressed Import.",
        "Column order does not matter, and spare columns are ignored — an exported stock " +
            "report can be edited and fed straight back in.",
        "Anything already on file is shown separately, and you choose row by row. Updating " +
            "changes the details, never the balance owed.",
        "An opening balance is entered once, as a single figure — you do not need to re-type " +
            "old bills."
    ];

    /// <summary>
    /// The heading of one row in the preview. A row with no name is labelled by its
    /// row number alone.
    /// </summary>
    public static string RowTitle(int excelRow, string? name, bool read) => !read
        ? "Row could not be read"
        : (name is { Length: > 0 } n ? n : $"Row {excelRow}");
}
