/*
 * Wraps one migration step as a list row that holds a changeable state and optional detail text.
 * Each state change also raises notifications for the five flag properties and StateName, so
 * bindings to those derived values refresh together. The label comes from
 * MigrationViewModel.LabelOf.
 */
using QuavaRix.Desktop.Services;
using MigrationStep = QuavaRix.Migration.Bridge.MigrationStep;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// One row of the migration window's phase list.
/// </summary>
public sealed partial class MigrationStepViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPending), nameof(IsRunning), nameof(IsDone), nameof(IsSkipped), nameof(IsFailed), nameof(StateName))]
    private MigrationStepState _state;

    [ObservableProperty]
    private string? _detail;

    public MigrationStepViewModel(MigrationStep step) => Step = step;

    public MigrationStep Step { get; }

    /// <summary>E.g. <c>E1</c> — the first two characters of the step's name.</summary>
    public string Code => Step.ToString()[..2];

    public string Label => MigrationViewModel.LabelOf(Step);

    public bool IsPending => State == MigrationStepState.Pending;
    public bool IsRunning => State == MigrationStepState.Running;
    public bool IsDone => State == MigrationStepState.Done;
    public bool IsSkipped => State == MigrationStepState.Skipped;
    public bool IsFailed => State == MigrationStepState.Failed;

    /// <summary>
    /// Pending, and any state not listed here, falls to the default arm and shows "Waiting".
    /// </summary>
    public string StateName => State switch
    {
        MigrationStepState.Running => "In progress",
        MigrationStepState.Done => "Done",
        MigrationStepState.Skipped => "Not needed",
        MigrationStepState.Failed => "Stopped",
        _ => "Waiting",
    };
}
