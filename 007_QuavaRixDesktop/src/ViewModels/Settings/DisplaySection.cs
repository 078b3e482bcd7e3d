/*
 * Exposes a DisplaySettings object to a settings screen: size and scroll-speed selections read and
 * write straight through to it, and commands call its Smaller, Bigger and Reset. Any change on
 * that object re-raises notices for the three derived properties, so the screen follows changes
 * made by the commands or elsewhere.
 */
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// How big the window's contents are.
/// </summary>
public sealed partial class DisplaySection : ObservableObject
{
    private readonly DisplaySettings _display;

    public DisplaySection(DisplaySettings display)
    {
        _display = display;

        // An empty property name makes this weak handler fire on every property change of the
        // settings object.
        PropertyChangedEventManager.AddHandler(display, (_, _) =>
        {
            OnPropertyChanged(nameof(Selected));
            OnPropertyChanged(nameof(ScrollSpeed));
            OnPropertyChanged(nameof(NowText));
        }, string.Empty);
    }

    public IReadOnlyList<DisplayChoice> Sizes => DisplaySettings.Sizes;

    public DisplayChoice Selected
    {
        get => _display.Choice;
        // A null from the view is ignored, keeping the stored choice.
        set { if (value != null) _display.Choice = value; }
    }

    public IReadOnlyList<DisplayChoice> ScrollSpeeds => DisplaySettings.ScrollSpeeds;

    public DisplayChoice ScrollSpeed
    {
        get => _display.ScrollChoice;
        set { if (value != null) _display.ScrollChoice = value; }
    }

    public string NowText => _display.Size == "fit"
        ? $"Now {_display.Percent}%: fitted to this screen. A bigger window or screen draws it bigger, up to 100%."
        : $"Now {_display.Percent}% on this screen.";

    [RelayCommand] private void Smaller() => _display.Smaller();
    [RelayCommand] private void Bigger() => _display.Bigger();
    [RelayCommand] private void Fit() => _display.Reset();
}
