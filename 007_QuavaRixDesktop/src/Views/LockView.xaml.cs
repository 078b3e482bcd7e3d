/*
 * Shows a lock screen that refreshes its view model and runs a clock timer only while visible. It
 * focuses the password box when shown and whenever an error is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Views;

public partial class LockView : UserControl
{
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(20) };

    public LockView(LockViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _clock.Tick += (_, _) => vm.RefreshClock();

        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { vm.Refresh(); _clock.Start(); FocusPassword(); }
            else _clock.Stop();
        };
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LockViewModel.Error) && vm.Error != null) FocusPassword();
        };
    }

    public void FocusPassword()
    {
        // Focus is queued at Input priority so it runs after pending layout, once the box can
        // accept it.
        Dispatcher.BeginInvoke(() =>
        {
            PasswordBox.Focus();
            Keyboard.Focus(PasswordBox);
        }, DispatcherPriority.Input);
    }
}
