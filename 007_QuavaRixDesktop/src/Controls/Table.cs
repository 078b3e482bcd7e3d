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

    /// <summary>Every element of type <typeparamref name="T"/> under <paramref name="root"/> in the
    /// visual tree, nearest first.</summary>
    public static IEnumerable<T> Descendants<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        var queue = new Queue<System.Windows.DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(node, i);
                if (child is T found) yield return found;
                queue.Enqueue(child);
            }
        }
    }
}
