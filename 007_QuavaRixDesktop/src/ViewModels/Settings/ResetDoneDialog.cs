/*
 * Shows a success dialog after shop data is cleared. Its text comes straight from the given
 * ResetOutcome, and running OK completes the dialog with true.
 */
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Maintenance;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>Confirms that shop data was cleared, where the backup went and what happens on reopening.</summary>
public sealed partial class ResetDoneDialog : SystemDialog<bool>
{
    /// <summary>
    /// Set once in the constructor. The bound text properties below read from it each time they are
    /// accessed.
    /// </summary>
    private ResetOutcome _outcome;

    public ResetDoneDialog(ResetOutcome outcome)
    {
        _outcome = outcome;
    }

    public override string Title => "Shop data cleared";
    public override string Icon => "circle-check";
    public override string Tone => "success";
    public override double Width => 460d;

    public string Message => _outcome.Message;
    public string BackupLabel => "A backup was saved first:";
    public string BackupPath => _outcome.BackupPath;
    public string Reopen => _outcome.ReopenNotice;

    [RelayCommand]
    private void Ok() => Complete(true);
}
