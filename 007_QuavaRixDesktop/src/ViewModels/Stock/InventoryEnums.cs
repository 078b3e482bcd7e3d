namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>The inventory page's tabs: every product, low stock, expiring soon, expired.</summary>
public enum InventoryTab
{
    All,
    Low,
    Expiring,
    Expired,
}

/// <summary>Where the inventory page asks the view to put the caret.</summary>
public enum InventoryFocus
{
    None,
    Search,
    Table,
    FirstRow,
}

/// <summary>A product on its own, a product heading its batches, or one of those batches.</summary>
public enum InventoryRowKind
{
    Flat,
    Group,
    Child,
}
