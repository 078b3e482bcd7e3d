using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels.Settings;

namespace QuavaRix.Desktop.Views.Settings;

public partial class SettingsView : UserControl
{
    private SettingsViewModel? _vm;

    public SettingsView()
    {
        InitializeComponent();
        // Only the current view model stays subscribed; the previous one is detached first.
        DataContextChanged += (_, e) =>
        {
            if (_vm is not null)
                _vm.PropertyChanged -= OnVmChanged;
            _vm = e.NewValue as SettingsViewModel;
            if (_vm is not null)
                _vm.PropertyChanged += OnVmChanged;
        };
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Opening a tab starts at its top — the scroll position belongs to
        // the screen, not to the tab.
        if (e.PropertyName == nameof(SettingsViewModel.Current)) Body.ScrollToTop();
    }
}
