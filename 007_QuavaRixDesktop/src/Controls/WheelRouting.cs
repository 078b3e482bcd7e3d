using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// The mouse wheel over a list or box inside a scrolling page: once the inner one can scroll no
/// further that way (or cannot scroll at all), the wheel scrolls the page around it instead of
/// being swallowed. Registered once for every <see cref="ScrollViewer"/> in the app.
/// </summary>
public static class WheelRouting
{
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not ScrollViewer viewer) return;
        // The wheel tunnels through every scroller from the window down: only the innermost one under
        // the mouse decides, so an outer page at its end never takes the wheel from a list inside it.
        if (!ReferenceEquals(NearestScroller(e.OriginalSource as DependencyObject), viewer)) return;
        var up = e.Delta > 0;
        var canScroll = up ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight;
        if (canScroll) return;

        // The nearest outer element gets the wheel, as if it had been turned over it.
        if (System.Windows.Media.VisualTreeHelper.GetParent(viewer) is not UIElement parent) return;
        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = viewer,
        });
    }

    private static ScrollViewer? NearestScroller(DependencyObject? element)
    {
        while (element is not null and not ScrollViewer)
            element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as ScrollViewer;
    }
}
