/*
 * Backs the categories dialog, listing each category with the number of products filed under it
 * and handling add, inline edit and delete. Each successful write goes through Run, which sets
 * _changed and maps SQLite constraint errors to a message in Error; the list is then rebuilt by
 * Reload. Closing the dialog reports _changed to the caller. Only one row is in edit mode at a
 * time, and keyboard handling saves or cancels that row.
 */
using System.Windows.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>
/// Maintains the product categories — the groups products are filed under.
/// Rename, edit, add and delete; a category still in use cannot be removed.
/// </summary>
public sealed partial class CategoriesDialog : PageDialog<bool>
{
    private readonly CatalogBackend _backend;
    private readonly Dialogs _dialogs;
    /// <summary>
    /// Set by any successful write and returned by Cancel, so the caller learns whether anything
    /// was modified.
    /// </summary>
    private bool _changed;

    [ObservableProperty]
    private IReadOnlyList<CategoryLine> _lines = Array.Empty<CategoryLine>();
    [ObservableProperty] private string _newName = string.Empty;
    [ObservableProperty] private string _newDescription = string.Empty;
    [ObservableProperty] private string? _error;

    public CategoriesDialog(CatalogBackend backend, Dialogs dialogs)
    {
        _backend = backend;
        _dialogs = dialogs;
        Reload();
    }

    public override string Title => "Categories";
    public override string Subtitle => "The groups products are filed under";
    public override string Icon => "layout-grid";
    public override double Width => 640;

    public string CountText => Lines.Count == 1 ? "1 category" : $"{Lines.Count} categories";

    partial void OnLinesChanged(IReadOnlyList<CategoryLine> value) => OnPropertyChanged(nameof(CountText));

    private void Reload()
    {
        // Counts include inactive products, so a category used only by inactive products still
        // shows a non-zero count; categories with no products get 0 from GetValueOrDefault.
        var counts = _backend.Products(includeInactive: true)
            .Where(p => p.CategoryId is not null)
            .GroupBy(p => p.CategoryId!.Value)
            .ToDictionary(g => g.Key, g => g.Count());
        Lines = _backend.Categories().Select(c => new CategoryLine(c, counts.GetValueOrDefault(c.Id))).ToList();
    }

    // ── actions ──────────────────────────────────────────────────────

    [RelayCommand]
    private void Add()
    {
        Error = null;
        var name = NewName.Trim();
        if (name.Length == 0) { Error = "Category name is required"; return; }
        // The inputs are cleared only after a successful write, so a rejected name stays in the
        // box for correction.
        if (!Run(() => _backend.AddCategory(name, LegacyInput.Blank(NewDescription)))) return;
        NewName = string.Empty;
        NewDescription = string.Empty;
        Reload();
    }

    [RelayCommand]
    private void BeginEdit(CategoryLine? line)
    {
        // Marks the given row as editing and clears every other row; passing null leaves no row in
        // edit mode.
        foreach (var l in Lines) l.IsEditing = l == line;
        if (line is not null)
        {
            line.EditName = line.Name;
            line.EditDescription = line.Category.Description ?? string.Empty;
        }
    }

    [RelayCommand]
    private void CancelEdit(CategoryLine? line)
    {
        if (line is not null) line.IsEditing = false;
    }

    [RelayCommand]
    private void SaveEdit(CategoryLine? line)
    {
        if (line is null) return;
        Error = null;

        var name = line.EditName.Trim();
        if (name.Length == 0) { Error = "Category name is required"; return; }

        // The record copy keeps the category's Id and other fields, replacing only Name and
        // Description.
        if (Run(() => _backend.UpdateCategory(line.Category with
        {
            Name = name,
            Description = LegacyInput.Blank(line.EditDescription),
        })))
        {
            Reload();
        }
    }

    [RelayCommand]
    private async Task Delete(CategoryLine? line)
    {
        if (line is null) return;
        Error = null;

        // Checked before asking for confirmation so the user is not prompted for a delete that
        // would fail; a constraint error from the database is still caught in Run.
        if (line.InUse)
        {
            Error = $"“{line.Name}” is used by {line.ProductsText}, so it cannot be deleted. Move them to another category first.";
            return;
        }

        var confirmed = await _dialogs.ConfirmAsync(
            "Delete Category", $"Are you sure you want to delete \"{line.Name}\"?", "Delete", true, "Cancel");
        if (!confirmed) return;

        if (Run(() => _backend.DeleteCategory(line.Category.Id))) Reload();
    }

    public override void Cancel() => Complete(_changed);

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // An Enter key saves the row being edited even when focus is not in a text field.
        if (key == Key.Enter && modifiers == ModifierKeys.None)
        {
            var edited = Lines.FirstOrDefault(l => l.IsEditing);
            if (edited is not null) { SaveEdit(edited); return true; }
        }
        // Otherwise an Enter key from a text field adds a new category, but only when a name has
        // been typed.
        if (key == Key.Enter && modifiers == ModifierKeys.None && inText && NewName.Trim().Length > 0)
        {
            Add();
            return true;
        }
        if (key == Key.Escape && modifiers == ModifierKeys.None)
        {
            var edited = Lines.FirstOrDefault(l => l.IsEditing);
            if (edited is not null) { edited.IsEditing = false; return true; }
        }
        // Returning false lets the key go on to other handlers.
        return false;
    }

    /// <summary>Perform a catalog write; a duplicate name or a category still in use reads better than a SQL error.</summary>
    private bool Run(Action write)
    {
        try
        {
            write();
            _changed = true;
            return true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            Error = ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                ? "A category with this name already exists."
                : "This category is still used by a product, so it cannot be deleted.";
            return false;
        }
    }
}
