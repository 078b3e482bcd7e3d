using System.Runtime.CompilerServices;
using QuavaRix.Data.Remote;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Maintenance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// One card on the page: clear this shop's data, either the sales only, everything but the
/// setup, or a factory reset.
///
/// The card's whole job is the set of modals it walks the owner through. Each one waits
/// on a typed <c>Task</c> from <see cref="SettingsViewModel.ShowAsync{T}"/>, so the code
/// reads top to bottom — count things, choose what goes, ask for the authorisation code,
/// ask for the shop's name, clear — with no event handlers strung between the steps.
/// </summary>
public sealed partial class ResetDataCard : ObservableObject
{
    private readonly SettingsViewModel _page;

    public ResetDataCard(SettingsViewModel page) => _page = page;

    /// <summary>
    /// Busy gates BeginCommand, so a second click cannot start a parallel reset while counting or
    /// clearing is under way.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ButtonLabel))]
    [NotifyCanExecuteChangedFor(nameof(BeginCommand))]
    private bool _busy;

    /// <summary>"Working…" replaces the label while the preview is being counted or the
    /// data is being cleared.</summary>
    public string ButtonLabel => Busy ? "Working…" : "Reset shop data";

    private bool NotBusy() => !Busy;

    /// <summary>
    /// The whole journey, from Settings click to the closing summary.
    ///
    /// Three modals stand in the way, in order, and each one can be backed out of — the
    /// chooser cancels with null, the code modal through its close button, the final
    /// confirmation by clicking Keep. Backing out is the one mistake that must cost
    /// nothing, so it just quietly ends the run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task Begin()
    {
        // A till must never run this against the main counter's database.
        if (_page.Backend.IsTill)
        {
            _page.Toasts.Error(new MainCounterOnlyException("Resetting the shop's data").Message,
                "Reset shop data");
            return;
        }

        Busy = true;

        // The preview runs a handful of counts against the database. Off the dispatcher,
        // and once — the modal works from this snapshot rather than counting again.
        DataResetService service;
        ResetPreview preview;
        try
        {
            // Creating the service sits inside the try so a failure to open the database is
            // reported the same way as a failed count.
            service = _page.Backend.DataReset();
            preview = await Task.Run(service.Preview);
        }
        catch (Exception failure) when (failure is InvalidOperationException
                                               or Microsoft.Data.Sqlite.SqliteException)
        {
            _page.Toasts.Error(failure.Message, "Something went wrong");
            return;
        }
        finally { Busy = false; }

        // Nothing to clear is an answer, not an error — say so and go no further.
        if (preview.IsEmpty)
        {
            _page.Toasts.Info("There is nothing to clear — this shop has no data yet.", "Info");
            return;
        }

        // ① What is to be cleared.
        var scope = await _page.ShowAsync(new ResetScopeDialog(preview));
        // A null answer means the chooser was backed out of; the run ends with no message.
        if (scope is not { } chosen) return;

        // ② The authorisation code.
        var code = await _page.ShowAsync(new ResetCodeDialog(service));
        if (code is null) return;

        // The shop's name is read after the code is accepted, off the dispatcher like the preview.
        var shopName = await Task.Run(service.ShopName);

        string? licenceKey = null;
        // Only a factory reset loads the licence, so the other scopes never show a key.
        if (chosen == ResetScope.FactoryReset)
        {
            var licence = await _page.Backend.Licence.LoadAsync();
            licenceKey = licence.LicenceKey.Trim();
        }

        // ③ The shop's name, typed in full.
        var typed = await _page.ShowAsync(new ResetConfirmDialog(
            chosen,
            shopName,
            string.IsNullOrEmpty(licenceKey) ? null : licenceKey));
        if (typed is null) return;

        // ④ Delete. The actor is read from the shell the reset was started from, so the
        // reset is attributed to whoever pressed the button.
        Busy = true;
        ResetOutcome outcome;
        try
        {
            // The actor is read at the moment of deletion, not when the run began.
            var (account, permissions) = _page.Actor();
            // The code and typed name are passed again so the service itself receives what the
            // owner entered, not just the dialogs' checks.
            outcome = await Task.Run(() => service.Run(account, permissions, chosen, code, typed));
        }
        catch (DataResetFailedException failure)
        {
            // Only this failure is logged with its cause; domain errors below are shown to the
            // owner without a log entry.
            AppLog.Error("Data reset", failure.Cause);
            _page.Toasts.Error(failure.Message, "The reset did not finish");
            return;
        }
        catch (Core.DomainException failure)
        {
            _page.Toasts.Error(failure.Message, "Something went wrong");
            return;
        }
        finally { Busy = false; }

        // ⑤ Done.
        await _page.ShowAsync(new ResetDoneDialog(outcome));
    }
}
