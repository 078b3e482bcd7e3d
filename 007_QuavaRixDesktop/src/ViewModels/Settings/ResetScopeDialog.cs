using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Maintenance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// First question of the reset: one choice of what is to be cleared.
///
/// The preview is taken once by the button and handed in, so the figures on screen cannot
/// drift away from what goes on to be deleted. The answer is the chosen
/// <see cref="ResetScope"/>, or <c>null</c> when the owner backs out.
/// </summary>
public sealed partial class ResetScopeDialog : SystemDialog<ResetScope?>
{
    private readonly ResetPreview _preview;

    public ResetScopeDialog(ResetPreview preview) => _preview = preview;

    public override string Title => "Reset shop data";
    public override string Icon => "eraser";
    public override string Tone => "danger";
    public override double Width => 500;

    /// <summary>Every figure that will go.</summary>
    public string Summary => _preview.Summary;

    /// <summary>
    /// Left at the enum's default until a radio button is picked, so Continue with no click
    /// completes with that default scope.
    /// </summary>
    [ObservableProperty]
    private ResetScope _scope;

    // One boolean per option for the radio buttons. Raising Scope alone is not enough —
    // the buttons bind to these.
    public bool IsTransactions { get => Scope == ResetScope.SalesOnly; set => Pick(value, ResetScope.SalesOnly); }
    /// <summary>
    /// All three flags read from Scope, so only one can be true at a time.
    /// </summary>
    public bool IsEverything { get => Scope == ResetScope.EverythingExceptSetup; set => Pick(value, ResetScope.EverythingExceptSetup); }
    public bool IsFactory { get => Scope == ResetScope.FactoryReset; set => Pick(value, ResetScope.FactoryReset); }

    private void Pick(bool on, ResetScope scope)
    {
        // Unchecking a radio button also sets its flag to false; ignoring that keeps the newly
        // checked option from being undone.
        if (!on) return;
        Scope = scope;
        // All three are raised because a pick turns one option off as well as another on.
        OnPropertyChanged(nameof(IsTransactions));
        OnPropertyChanged(nameof(IsEverything));
        OnPropertyChanged(nameof(IsFactory));
    }

    [RelayCommand]
    private void Continue() => Complete(Scope);

    [RelayCommand]
    private void Close() => Cancel();
}
