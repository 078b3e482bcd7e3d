using System.Windows.Controls;
using System.Windows.Input;

namespace QuavaRix.Desktop.Controls;

/// <summary>Keyboard moves into a page's table: Down from a search box lands on a row.</summary>
public static class Table
{
    /// <summary>Selects the row at <paramref name="index"/>, scrolls it into view and gives it the
    /// keyboard; false when the table has no such row.</summary>
    public static bool FocusRow(DataGrid grid, int index)
    {
        if (index < 0 || index >= grid.Items.Count) return false;
        var item = grid.Items[index];
        grid.SelectedIndex = index;
        grid.ScrollIntoView(item);
        grid.UpdateLayout();
        if (grid.ItemContainerGenerator.ContainerFromIndex(index) is DataGridRow row)
        {
            var column = grid.Columns.FirstOrDefault(c => c.Visibility == System.Windows.Visibility.Visible);
            if (column is not null) grid.CurrentCell = new DataGridCellInfo(item, column);
            return row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)) || row.Focus();
        }
        return grid.Focus();
    }
}
