using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuavaRix.Desktop.Animation;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

/// <summary>
/// The sign-in page: its decisions live in <see cref="LoginViewModel"/>, its drawing in
/// <c>LoginView.xaml</c>. This code-behind owns only what no binding expresses — the entrance
/// animation and the keyboard.
/// </summary>
public partial class LoginView : UserControl
{
    /// <summary>
    /// Feature rows shown beside the form; the first value of each pair is an icon name and the
    /// second the caption, bound as the Features list's items.
    /// </summary>
    public static readonly IReadOnlyList<LoginFeature> FeatureList =
    [
        new("store", "Fast POS Billing System"),
        new("package-open", "Real-time Inventory Control"),
        new("users", "Customer Ledger & Udhaar"),
        new("truck", "Supplier & Purchase Management"),
        new("chart-no-axes-combined", "Advanced Reports & Analytics"),
        new("cloud-upload", "Secure Local Backup"),
        new("wifi-off", "100% Offline — No Internet")
    ];

    private readonly LoginViewModel _vm;
    // Time is read off a stopwatch the frame it is drawn, identically at every refresh rate:
    // the same total duration on a 60 Hz and a 144 Hz panel, and no speed-up with the rate.
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// True only while OnRendering is subscribed; guards against double subscription and double
    /// removal.
    /// </summary>
    private bool _animating;
    /// <summary>
    /// Shows the "copied" note for one second; each new copy restarts the full second.
    /// </summary>
    private readonly DispatcherTimer _copiedTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public LoginView(LoginViewModel vm, BitmapSource? artwork)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Features.ItemsSource = FeatureList;

        // Supplied artwork, else the shipped image; the fallback fill shows when neither loads.
        Photo.Source = artwork ?? TryLoad("login_bg.png");
        Fallback.Visibility = Photo.Source is not null ? Visibility.Collapsed : Visibility.Visible;
        // High contrast: no artwork. The OS supplies the pair — WindowColor under WindowText —
        // so every control on this page stays legible however the user set their colours.
        if (SystemParameters.HighContrast)
        {
            Photo.Visibility = Visibility.Collapsed;
            Overlay.Visibility = Visibility.Collapsed;
            Fallback.Visibility = Visibility.Collapsed;
            Root.Background = SystemColors.WindowBrush;
        }

        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            CopiedNote.Visibility = Visibility.Collapsed;
        };
        vm.PropertyChanged += OnViewModelChanged;

        PreviewKeyDown += OnPreviewKeyDown;
        // Checking on key-up as well catches the state the moment Caps Lock is switched while
        // focus is already in the password box, and costs nothing — it is a key-state query.
        PreviewKeyUp += (_, _) => UpdateCapsLock();
        PasswordBox.GotKeyboardFocus += (_, _) => UpdateCapsLock();
        PasswordShown.GotKeyboardFocus += (_, _) => UpdateCapsLock();
        PasswordBox.LostKeyboardFocus += (_, _) => UpdateCapsLock();
        PasswordShown.LostKeyboardFocus += (_, _) => UpdateCapsLock();
        Loaded += (_, _) => FocusFirstField();
        Unloaded += (_, _) => StopEntrance();
        // Draws the first frame at once so the form is never visible in its final state before the
        // animation begins.
        ShowEntranceFrame(0);
    }

    /// <summary>Starts the entrance animation, counted from now; calling it again restarts
    /// the clock.</summary>
    public void StartEntrance()
    {
        _clock.Restart();
        if (!_animating)
        {
            _animating = true;
            CompositionTarget.Rendering += OnRendering;
        }
    }

    /// <summary>
    /// Draws the entrance timeline at the given elapsed time, without subscribing to
    /// rendering: the form's opacity and its horizontal shift.
    /// </summary>
    public void ShowEntranceFrame(double elapsedMs)
    {
        var frame = LoginTimeline.At(elapsedMs, Motion.Reduced);
        FormHost.Opacity = frame.Opacity;
        // The shift is a fraction of the form's own width, so a form not yet measured (width 0)
        // starts unshifted.
        FormShift.X = frame.OffsetFraction * FormHost.ActualWidth;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var elapsed = _clock.Elapsed.TotalMilliseconds;
        ShowEntranceFrame(elapsed);
        // 900 ms is the end of the timeline; StopEntrance then draws that exact end frame so a
        // late tick cannot leave the form part-way.
        if (elapsed >= 900)
        {
            StopEntrance();
        }
    }

    private void StopEntrance()
    {
        if (_animating)
        {
            _animating = false;
            CompositionTarget.Rendering -= OnRendering;
            // Unloading mid-animation also lands here, so the form is left fully drawn rather than
            // faded or shifted.
            ShowEntranceFrame(900);
        }
    }

    private static BitmapImage? TryLoad(string name)
    {
        try { return AppImages.Load(name); }
        // Corrupt or missing artwork must not break the launch: a NotSupportedException
        // ("image file ...cannot be used") or a codec-level IOException/FileFormatException
        // falls through to the fallback fill instead of an unhandled startup crash.
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or UriFormatException) { return null; }
    }

    private void FocusFirstField()
    {
        // Deferred to Input priority so focus is set after layout, when the boxes can take it.
        Dispatcher.BeginInvoke(() =>
        {
            if (_vm.FocusPasswordFirst)
            {
                PasswordEditor().Focus();      // reopened after a failure: the field that said no
            }
            else
            {
                UsernameBox.Focus();
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>The password editor currently shown: the plain-text box while the eye is
    /// open, the masked box otherwise.</summary>
    private Control PasswordEditor() => _vm.IsPasswordVisible ? PasswordShown : PasswordBox;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports the key as Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        UpdateCapsLock();

        // While the password must be changed, Escape and the page's Alt shortcuts are
        // swallowed so they cannot reach the sign-in form behind the notice.
        if (_vm.MustChange is not null)
        {
            // && binds tighter than ||: Escape alone, or Alt with F or V, is swallowed.
            if (key == Key.Escape || Keyboard.Modifiers == ModifierKeys.Alt
                && key is Key.F or Key.V)
            {
                e.Handled = true;
            }
            // Returns even for unhandled keys so no other shortcut on the sign-in form runs under
            // the notice.
            return;
        }

        // The recovery flow owns its keys: Escape closes it when allowed, and nothing else
        // reaches the sign-in form.
        if (_vm.Forgot is { } forgot)
        {
            if (key == Key.Escape && forgot.EscapeCloses)
            {
                forgot.CloseCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // Alt+F opens the forgotten-password flow.
        if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.F)
        {
            _vm.OpenForgotCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Alt+V shows or hides the password.
        if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.V)
        {
            _vm.TogglePasswordCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Enter moves name → password rather than submitting; Enter in the password field
        // signs in.
        if (key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            // The source is compared so Enter in any other control, such as a button, keeps its
            // normal behaviour.
            if (ReferenceEquals(e.OriginalSource, UsernameBox))
            {
                PasswordEditor().Focus();   // whichever editor is live behind the eye
                e.Handled = true;
            }
            else if (ReferenceEquals(e.OriginalSource, PasswordBox)
                  || ReferenceEquals(e.OriginalSource, PasswordShown))
            {
                _vm.SignInCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void UpdateCapsLock()
    {
        // The warning shows only with Caps Lock on and focus in either password editor; leaving
        // the field clears it.
        _vm.IsCapsLockOn = Keyboard.IsKeyToggled(Key.CapsLock)
            && (PasswordBox.IsKeyboardFocusWithin || PasswordShown.IsKeyboardFocusWithin);
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LoginViewModel.IsPasswordVisible):
                // Read before the swap: collapsing the focused box drops its focus, so afterwards
                // this could not tell.
                var hadFocus = PasswordBox.IsKeyboardFocusWithin || PasswordShown.IsKeyboardFocusWithin
                    || Eye.IsKeyboardFocusWithin;
                PasswordBox.Visibility = _vm.IsPasswordVisible ? Visibility.Collapsed : Visibility.Visible;
                PasswordShown.Visibility = _vm.IsPasswordVisible ? Visibility.Visible : Visibility.Collapsed;
                if (hadFocus)
                {
                    PasswordEditor().Focus();   // keep the caret at the end across the swap
                    // Applied even when the masked box is live; harmless there, since the shown
                    // box is not focused.
                    PasswordShown.CaretIndex = PasswordShown.Text.Length;
                }
                break;
            case nameof(LoginViewModel.MustChange):
                // When the notice opens, focus goes to the new-password box.
                if (_vm.MustChange is not null)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        NewPasswordBox.Focus();
                        // Both calls: Focus sets logical focus, Keyboard.Focus ensures the caret
                        // is in the box.
                        Keyboard.Focus(NewPasswordBox);
                    }, DispatcherPriority.Input);
                }
                break;
            case nameof(LoginViewModel.Forgot):
                // Watch the flow for step changes and copy notes, and move focus into its
                // first step.
                if (_vm.Forgot is { } flow)
                {
                    // A new flow object is subscribed each time it opens; the handler ignores
                    // senders that are not a ForgotPasswordViewModel.
                    flow.PropertyChanged += OnForgotChanged;
                    Dispatcher.BeginInvoke(
                        () => ForgotSteps.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)),
                        DispatcherPriority.Input);
                }
                else
                {
                    ForgotLink.Focus();   // back on the sign-in page
                }
                break;
        }
    }

    private void OnForgotChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ForgotPasswordViewModel flow)
        {
            return;
        }

        if (e.PropertyName == nameof(ForgotPasswordViewModel.CopiedMessage) && flow.CopiedMessage is { } note)
        {
            CopiedText.Text = note;
            CopiedNote.Visibility = Visibility.Visible;
            _copiedTimer.Stop();
            _copiedTimer.Start();
            // Cleared after display so copying the same text again raises a fresh change and shows
            // the note again.
            flow.CopiedMessage = null;
        }
        else if (e.PropertyName == nameof(ForgotPasswordViewModel.Step))
        {
            // Deferred so the new step's controls exist before focus moves to the first one.
            Dispatcher.BeginInvoke(
                () => ForgotSteps.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)),
                DispatcherPriority.Input);
        }
    }
}
