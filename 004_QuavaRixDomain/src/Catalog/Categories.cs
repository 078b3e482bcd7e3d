using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Catalog;

/// <summary>A product category.</summary>
public sealed record Category(long Id, string Name, string Description, string CreatedAt)
{
    /// <summary>
    /// Name and CreatedAt fall back to empty text when null.
    /// </summary>
    internal static Category FromRow(DbRow r) => new(
        Id: r.Long("id"),
        Name: r.TextOrEmpty("name"),
        Description: r.Text("description"),
        CreatedAt: r.TextOrEmpty("created_at"));
}

/// <summary>
/// Reads and writes over the <c>categories</c> table. <c>Insert</c> returns the new row id,
/// <c>Update</c> and <c>Delete</c> the number of rows changed; every write appends its outbox event.
/// </summary>
public sealed class CategoryRepository(AgroDatabase database)
{
    public IReadOnlyList<Category> GetAll() => database.Read(GetAll);

    /// <summary>
    /// Categories are sorted by name as the database collates it.
    /// </summary>
    public static IReadOnlyList<Category> GetAll(DbSession session) =>
        session.Query("SELECT * FROM categories ORDER BY name").Select(Category.FromRow).ToList();

    public long Insert(string name, string description) => database.Write(s =>
    {
        // created_at is written as ISO text from the database clock's local time.
        var id = s.Insert(
            "INSERT INTO categories (name, description, created_at) VALUES (@name, @description, @now)",
            new { name, description, now = LegacyDates.ToIso(s.Database.Clock.LocalNow) });

        CatalogEvents.CategoryUpserted(s, id, change: "created");
        return id;
    });

    public int Update(Category category) => database.Write(s =>
    {
        // created_at is written from the record too, so a caller must pass the original value back
        // to keep it.
        var changed = s.Execute(
            "UPDATE categories SET name = @Name, description = @Description, created_at = @CreatedAt WHERE id = @Id",
            category);
        // An update that matched no row appends no event.
        if (changed > 0) CatalogEvents.CategoryUpserted(s, category.Id, change: "updated");
        return changed;
    });

    /// <summary>Drops a category; a row that no longer exists appends no event.</summary>
    public int Delete(long id) => database.Write(s =>
    {
        // The name and uuid are read before the delete, since the row and its identity are gone
        // afterwards.
        var name = s.QuerySingleOrDefault("SELECT name FROM categories WHERE id = @id", new { id })?.Text("name");
        // When the row is missing the delete still runs, and usually changes nothing, but no event
        // is appended.
        if (name is null)
            return s.Execute("DELETE FROM categories WHERE id = @id", new { id });

        var uuid = RowIdentity.For(s, "categories", id);
        var changed = s.Execute("DELETE FROM categories WHERE id = @id", new { id });
        CatalogEvents.CategoryDeleted(s, id, uuid, name);
        return changed;
    });
}
