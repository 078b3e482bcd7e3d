using System.Windows;
using System.Windows.Media;

namespace QuavaRix.Desktop.Controls;

/// <summary>Walking up from an element: its visual parent, or its logical one where it has no
/// visual parent (the content of a popup such as a drop-down).</summary>
public static class UiTree
{
    public static DependencyObject? Parent(DependencyObject node) =>
        node is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);
}
