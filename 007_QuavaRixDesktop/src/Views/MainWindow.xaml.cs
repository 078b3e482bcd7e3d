/*
 * Builds the application's main window, which stacks page screens in a single grid and cross-fades
 * from one to the next. Every screen shares one zoom transform. The window reports its viewport
 * size to the shared display settings, and Ctrl shortcuts change the zoom. After the first
 * rendered frame, it tells the launcher once that the app has started, using the install edition
 * passed in or SingleCounter by default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using Launch = QuavaRix.Launcher;

namespace QuavaRix.Desktop.Views;

public sealed class MainWindow : Window
{
    private readonly Grid _screens = new();
    private readonly Launch.InstallEdition _launcherState;
    private bool _reportedStarted;

    public MainWindow(Launch.InstallEdition? launcherState = null)
    {
        _launcherState = launcherState ?? Launch.InstallEdition.SingleCounter;
        Title = "QuavaRix";
        var work = SystemParameters.WorkArea;
        // Each size is clamped to the work area, so on a 1024×600 work area MinWidth becomes 1024
        // and MinHeight 600. This keeps the minimum from exceeding the screen.
        MinWidth = Math.Min(1100, work.Width);
        MinHeight = Math.Min(700, work.Height);
        Width = Math.Min(1280, work.Width);
        Height = Math.Min(800, work.Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        UseLayoutRounding = true;
        Background = new SolidColorBrush(Color.FromRgb(0x02, 0x0E, 0x07));
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/QuavaRix;component/Assets/QuavaRix.ico"));

        // Whole-interface zoom: one layout transform on the screen host scales every page,
        // and the viewport reports its size to the display settings.
        var display = DisplaySettings.Shared;
        _screens.LayoutTransform = display.Transform;
        var viewport = new Border { Child = _screens };
        viewport.SizeChanged += (_, e) => display.Room(e.NewSize.Width, e.NewSize.Height);
        Content = viewport;

        PreviewKeyDown += (_, e) =>
        {
            // The modifiers must be exactly Control, so Ctrl+Shift+plus falls through unhandled.
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.OemPlus or Key.Add:
                    display.Bigger();
                    e.Handled = true;
                    break;
                case Key.OemMinus or Key.Subtract:
                    display.Smaller();
                    e.Handled = true;
                    break;
                case Key.D0 or Key.NumPad0:
                    display.Reset();
                    e.Handled = true;
                    break;
            }
        };
        // Tells the launcher once, on the first rendered frame, that the app has started.
        ContentRendered += OnContentRendered;
    }

    /// <summary>
    /// The grid paints later children on top, so the last child is the screen the user sees.
    /// </summary>
    public FrameworkElement? Current => _screens.Children.Count > 0
        ? _screens.Children[^1] as FrameworkElement : null;

    public void ShowScreen(FrameworkElement screen, double fadeMs = 400)
    {
        // The snapshot is taken before the Add, so Reveal removes only the older screens and never
        // the new one.
        var previous = _screens.Children.OfType<UIElement>().ToList();
        _screens.Children.Add(screen);
        if (fadeMs <= 0 || previous.Count == 0)
        {
            Reveal();
            return;
        }

        foreach (var old in previous)
        {
            // Outgoing screens stop taking mouse input while they fade out beneath the new one.
            old.IsHitTestVisible = false;
        }

        screen.Opacity = 0;
        var animation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(fadeMs));
        // The local function is declared here but is also called earlier, on the instant path with
        // no fade or no previous screen.
        void Reveal()
        {
            foreach (var old in previous)
            {
                _screens.Children.Remove(old);
            }

            screen.Focus();
        }

        animation.Completed += (_, _) =>
        {
            // Removing the animation releases its hold on Opacity; without this, the local value
            // of 1 set next would be ignored.
            screen.BeginAnimation(OpacityProperty, null);
            screen.Opacity = 1;
            Reveal();
        };
        screen.BeginAnimation(OpacityProperty, animation);
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Maximized;
        }

        Show();
        Activate();
        // Setting Topmost and then clearing it lifts the window above other windows without
        // leaving it pinned there.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    // ContentRendered is the closest WPF analogue to the first frame presented.
    private void OnContentRendered(object? sender, EventArgs e)
    {
        // ContentRendered may fire again, so the flag keeps the launcher from being reported to
        // more than once.
        if (_reportedStarted)
        {
            return;
        }

        _reportedStarted = true;
        AppLog.Info(Launch.InstallContract.TryReportStarted(AppContext.BaseDirectory, _launcherState)
            ? "Reported started to the launcher."
            : "Not started from an installed version folder: no started marker.");
    }
}
