using QuavaRix.Domain.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>
/// One row in the category manager — a category, how many products live in it, and
/// the draft the inline editor binds to.
///
/// The draft is a copy rather than a binding to the record, and that is load-bearing:
/// the manager's Edit toggles every row's state at once, and saving one row must not
/// reach through to another that simply had not been typed into yet. A row is the only
/// place a record is replaced, so a half-typed edit has exactly one home and one fate.
/// </summary>
public sealed partial class CategoryLine : ObservableObject
{
    public Category Category { get; }

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName;
    [ObservableProperty] private string _editDescription;

    public CategoryLine(Category category, int products)
    {
        Category = category;
        // The count is taken once and stays fixed for the life of this row.
        Products = products;
        // The draft starts from the record's values. A null description becomes empty, so the
        // editor never binds to null.
        _editName = category.Name;
        _editDescription = category.Description ?? string.Empty;
    }

    public string Name => Category.Name;

    /// <summary>
    /// A blank or whitespace-only description shows as null, so the view can hide the line rather
    /// than show an empty one.
    /// </summary>
    public string? Description =>
        string.IsNullOrWhiteSpace(Category.Description) ? null : Category.Description;

    public int Products { get; }

    /// <summary>
    /// Singular only for exactly one. Zero reads as "0 products".
    /// </summary>
    public string ProductsText => Products == 1 ? "1 product" : $"{Products} products";

    /// <summary>Whether anything still files under this category — the basis of the delete refusal.</summary>
    public bool InUse => Products > 0;
}
