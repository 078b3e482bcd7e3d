/*
 * Keyboard traversal helpers for item lists whose rows contain buttons. FocusFirst focuses the
 * button in the first row, realizing that row first if a virtualizing panel has not generated it.
 * IsFirst tests whether a key's source is that same button. Both locate elements through Find's
 * depth-first visual-tree search.
 */
namespace QuavaRix.Desktop.Views.Parties.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

/// <summary>Shared traversal for the khata lists: Down from the search
/// box enters the list, Up at the first row returns.</summary>
internal static class KhataLists
{
    public static bool FocusFirst(ItemsControl list)
    {
        if (list.Items.Count == 0)
            return false;
        // A virtualized list may have no container for row 0 after scrolling; bringing the index
        // into view and running layout generates it synchronously.
        if (list.ItemContainerGenerator.ContainerFromIndex(0) == null
            && Find<VirtualizingStackPanel>(list) is { } panel)
        {
            panel.BringIndexIntoViewPublic(0);
            list.UpdateLayout();
        }
        if (list.ItemContainerGenerator.ContainerFromIndex(0) is not DependencyObject item)
            return false;
        // Returns false when the row holds no button or the button refuses focus.
        return Find<ButtonBase>(item)?.Focus() ?? false;
    }

    public static bool IsFirst(ItemsControl list, object? source)
    {
        // False for an empty list, an unrealized first row or a non-visual source.
        if (list.Items.Count == 0
            || list.ItemContainerGenerator.ContainerFromIndex(0) is not DependencyObject first
            || source is not DependencyObject o)
            return false;
        return ReferenceEquals(Find<ButtonBase>(first), o);
    }

    /// <summary>
    /// Pre-order depth-first search that includes the root itself and returns the first match
    /// found.
    /// </summary>
    private static T? Find<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T hit)
            return hit;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (Find<T>(VisualTreeHelper.GetChild(root, i)) is { } found)
                return found;
        return null;
    }
}
