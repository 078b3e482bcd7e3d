namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>Where the products page asks the view to put the caret.</summary>
public enum ProductsFocus
{
    Search,
    Table,
}

/// <summary>What the product details dialog was closed with; <see cref="None"/> when just closed.</summary>
public enum ProductDetailsAction
{
    None,
    Edit,
    Delete,
}
