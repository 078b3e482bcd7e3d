using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// Grid-aware arrow keys for a button panel.
///
/// Tab already walks a panel one button at a time; this lets the arrows step it the way the keys point, so a grid
/// of buttons is navigable end to end without the mouse. Left and Right go to either side, Up and Down to the
/// nearest button on that edge.
///
/// Attached rather than built as a control, because where it applies is a property of the XAML that already lays
/// the panel out, not of the control.
/// </summary>
public static class ArrowKeys
{
    /// <summary>Enables grid arrow navigation over the buttons inside the element it is set on.</summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ArrowKeys),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Whether the focused button is also pressed as focus moves. Off by default; on for pickers, where browsing
    /// in view is the point.
    /// </summary>
    public static readonly DependencyProperty FollowFocusProperty =
        DependencyProperty.RegisterAttached("FollowFocus", typeof(bool), typeof(ArrowKeys), new PropertyMetadata(false));

    public static bool GetIsEnabled(DependencyObject o) => (bool)o.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject o, bool v) => o.SetValue(IsEnabledProperty, v);

    public static bool GetFollowFocus(DependencyObject o) => (bool)o.GetValue(FollowFocusProperty);

    public static void SetFollowFocus(DependencyObject o, bool v) => o.SetValue(FollowFocusProperty, v);

    /// <summary>Every button beneath <paramref name="host"/>, in visual-tree order - the order Tab visits them in.</summary>
    public static List<ButtonBase> Buttons(DependencyObject host)
    {
        var found = new List<ButtonBase>();
        Walk(host);
        return found;

        void Walk(DependencyObject node)
        {
            // A matching button ends the walk down that branch; buttons nested inside a button are
            // not collected.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                // Hidden, disabled and unfocusable buttons are skipped so the arrows never land
                // where focus cannot go.
                if (child is ButtonBase { IsVisible: true, IsEnabled: true, Focusable: true } b)
                {
                    found.Add(b);
                }
                else
                {
                    Walk(child);
                }
            }
        }
    }

    /// <summary>
    /// Activates a button the way a click would. A bound command runs through its own CanExecute, so a command
    /// that cannot run does nothing here either. Anything else raises its own click.
    /// </summary>
    public static void Press(ButtonBase button)
    {
        if (button.Command is { } command)
        {
            if (command.CanExecute(button.CommandParameter))
            {
                command.Execute(button.CommandParameter);
            }

            // A bound command decides on its own; the toggle and click paths below are not tried
            // even when CanExecute is false.
            return;
        }

        // With nothing to run, a toggle flips.
        if (button is ToggleButton { } toggle and not RadioButton)
        {
            toggle.IsChecked = !toggle.IsChecked.GetValueOrDefault();
            return;
        }

        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Routed, so it catches the buttons' own key-downs wherever the focus happens to be inside the panel.
        if (d is UIElement element)
        {
            // Always removed first so turning the property on twice never handles a key twice.
            element.PreviewKeyDown -= OnPreviewKeyDown;
            if (e.NewValue is true)
            {
                element.PreviewKeyDown += OnPreviewKeyDown;
            }
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only keys on a focused button, and only bare ones: a modifier is left to whatever wanted it.
        if (sender is not FrameworkElement host
            || e.OriginalSource is not ButtonBase current
            || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        // Enter presses the focused button here and is marked handled, so it runs once.
        if (e.Key == Key.Enter)
        {
            Press(current);
            e.Handled = true;
            return;
        }

        // Collected fresh on every key so buttons shown, hidden or enabled since the last key are
        // counted.
        var buttons = Buttons(host);
        var target = e.Key switch
        {
            // Home and End go to the first and last button; the arrows step to the nearest one that way.
            Key.Home => buttons.FirstOrDefault(),
            Key.End => buttons.LastOrDefault(),
            Key.Left or Key.Right or Key.Up or Key.Down => Nearest(host, current, buttons, e.Key),
            _ => null,
        };

        // Home on the first button, End on the last, or an arrow at an edge leaves the key
        // unhandled.
        if (target is null || ReferenceEquals(target, current))
        {
            return;
        }

        target.Focus();
        target.BringIntoView();

        if (GetFollowFocus(host))
        {
            Press(target);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Among buttons at least two pixels ahead in the arrow's direction, the nearest wins, with off-axis drift of
    /// the centres weighted three to one - and no wrap: at an edge the arrow does nothing.
    /// </summary>
    private static ButtonBase? Nearest(Visual host, ButtonBase current, List<ButtonBase> buttons, Key key)
    {
        var here = Bounds(host, current);

        ButtonBase? best = null;
        var bestCost = double.MaxValue;

        foreach (var other in buttons)
        {
            if (ReferenceEquals(other, current))
            {
                continue;
            }

            var there = Bounds(host, other);
            var (across, drift) = key switch
            {
                Key.Up => (here.Top - there.Top, Math.Abs(Center(there).X - Center(here).X)),
                Key.Down => (there.Top - here.Top, Math.Abs(Center(there).X - Center(here).X)),
                Key.Right => (there.Left - here.Left, Math.Abs(Center(there).Y - Center(here).Y)),
                _ => (here.Left - there.Left, Math.Abs(Center(there).Y - Center(here).Y)),
            };

            // Anything less than two pixels ahead is treated as the same row or column and
            // skipped, so rounding does not pick a neighbour.
            if (across < 2)
            {
                continue;
            }

            // Three to one: a button 100 ahead and 10 off costs 130 and beats one 40 ahead and 40
            // off, which costs 160.
            var cost = across + (drift * 3);
            if (cost < bestCost)
            {
                best = other;
                bestCost = cost;
            }
        }

        return best;
    }

    /// <summary>Where a button sits in the host's own co-ordinates, so tiles in different cells compare by position.</summary>
    private static Rect Bounds(Visual host, FrameworkElement element)
        => element.TransformToAncestor(host).TransformBounds(new Rect(element.RenderSize));

    private static Point Center(Rect r) => new(r.X + (r.Width / 2), r.Y + (r.Height / 2));
}
