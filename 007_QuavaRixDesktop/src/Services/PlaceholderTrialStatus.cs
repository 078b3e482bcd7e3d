namespace QuavaRix.Desktop.Services;

using System.Diagnostics.CodeAnalysis;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// A trial status that knows no days left yet, so the trial chip stays empty.
/// </summary>
[SuppressMessage(
    "Style",
    "IDE1006:Naming rules",
    Justification = "Mirrors the [ObservableProperty] convention used across QuavaRix.Desktop ViewModels.")]
public sealed partial class PlaceholderTrialStatus : ObservableObject, ITrialStatus
{
    /// <summary>
    /// Never assigned here, so it stays null; the generated TrialDaysLeft property is what
    /// ITrialStatus exposes.
    /// </summary>
    [ObservableProperty]
    private int? _trialDaysLeft;
}
