using QuavaRix.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>One advanced module as an on / off switch — the same control the cold-start page uses to pick a workflow. Behind it <paramref name="field"/> keeps the facts roundtrip's contract: the value is the literal <c>true</c> or <c>false</c>, which is what the module reads.</summary>
public sealed partial class ModuleSwitch : ObservableObject
{
    private readonly Func<bool, Task<bool>> _mayChange;

    public ModuleSwitch(
        SettingField field, string title, string onText, string? offText,
        FeatureDetail detail, Func<bool, Task<bool>>? mayChange = null,
        string layout = "row", string? icon = null, SwitchNote? onNote = null)
    {
        Field = field;
        Title = title;
        OnText = onText;
        // A null off text means the same wording shows in both states.
        OffText = offText ?? onText;
        Detail = detail;
        Layout = layout;
        Icon = icon;
        OnNote = onNote;
        // With no gate supplied, every toggle is allowed and goes straight through.
        _mayChange = mayChange ?? (_ => Task.FromResult(true));
        // Edits to the field from elsewhere, such as a reload or another control writing the same
        // setting, still refresh the derived properties here.
        field.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingField.Text)) Changed();
        };
    }

    public SettingField Field { get; }
    public string Title { get; }
    public string OnText { get; }
    public string OffText { get; }
    public FeatureDetail Detail { get; }

    /// <summary>How the switch is presented: a single strip row, or a larger resident tile with room for an indicator over an explanation.</summary>
    public string Layout { get; }
    public bool IsRow => Layout == "row";
    public bool IsTile => Layout == "tile";

    /// <summary>The largest presentation: an always-visible block with room for a detail list — the office summary, where the module's facts stay in view rather than behind an expander.</summary>
    public bool IsBox => Layout == "box";

    /// <summary>An emoji set before the title, in a fixed column — the same image every toggle, on the cold-start page or here, so the row reads the way the cold start does.</summary>
    public string? Icon { get; }

    /// <summary>What turning this module on changes, held in the card where the switch is — per-module text cannot live in the section summary, which serves ten modules.</summary>
    public SwitchNote? OnNote { get; }

    public bool IsOn => Field.IsOn;
    public string Text => IsOn ? OnText : OffText;

    /// <summary>The change that a module names — shown exactly while the module is on, so what switching it on changes stays in sight where the switch is.</summary>
    public bool ShowOnNote => IsOn && OnNote is not null;

    /// <summary>Observable, because a module can withdraw its own notice while the view is up — resuming an in-flight channel purge clears it, and waiting for something else to re-raise would leave a note on a module that is already complete.</summary>
    [ObservableProperty]
    public partial string? Indicator { get; set; }

    /// <summary>The tone the indicator is drawn in. Standing info reads in accent blue; a handoff that needs attention reads warn.</summary>
    [ObservableProperty]
    public partial string? IndicatorTone { get; set; } = "info";

    /// <summary>A stamp carried by every indicator. A module owns its images and resupplies them when it resumes, because the caches restore words alone.</summary>
    [ObservableProperty]
    public partial string IndicatorIcon { get; set; } = "clock";

    public bool ShowIndicator => IsOn && Indicator is not null;

    /// <summary>A failure that leaves the switch where it is, shown where the switch is — a turn-on that would break the workflow already running cannot take effect, and the reason stays with the control rather than only in the save badge.</summary>
    [ObservableProperty]
    public partial string? Warning { get; set; }

    /// <summary>
    /// Created lazily once, so bindings always see the same command instance and its running state.
    /// </summary>
    public IAsyncRelayCommand ToggleCommand => field ??= new AsyncRelayCommand(Toggle);

    private async Task Toggle()
    {
        // The target is computed before awaiting the gate, so a prompt that stays open cannot
        // change which direction is being asked about.
        var next = !IsOn;
        try
        {
            // A declined gate leaves the field untouched, and only the literal strings "true" and
            // "false" are written.
            if (await _mayChange(next)) Field.Text = next ? "true" : "false";
        }
        finally
        {
            // Raised even when the gate declines or throws, so a switch control that flipped
            // itself optimistically snaps back to the stored value.
            Changed();
        }
    }

    /// <summary>
    /// Every property derived from IsOn must be listed here; one left out would go stale after a
    /// toggle or an outside edit.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(ShowOnNote));
        OnPropertyChanged(nameof(ShowIndicator));
    }

    /// <summary>Keeps <see cref="ShowIndicator"/> in step with the indicator.</summary>
    partial void OnIndicatorChanged(string? value) => OnPropertyChanged(nameof(ShowIndicator));
}
