using System.Windows.Input;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Parties.Delete;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>
/// One reference behind a party, for the dialog's impact list: an icon, the
/// line itself, whether it counts nothing, and whether it is a warning.
/// </summary>
public sealed record DeleteLine(string Icon, string Text, bool IsZero, bool IsDanger);

/// <summary>
/// The red, typed, permanent confirmation before a customer or supplier is
/// hard-deleted. Every figure, line and note here comes from
/// <see cref="PartyDeleteRules"/>.
/// </summary>
public sealed partial class PartyDeleteDialog : KhataFormDialog<bool>
{
    private readonly Func<PartyDeleteDialog, bool> _delete;

    /// <param name="delete">Performs the delete and reports whether it
    /// happened.</param>
    public PartyDeleteDialog(
        PartyDeletePreview preview, Func<PartyDeleteDialog, bool> delete, string symbol)
    {
        Preview = preview;
        _delete = delete;

        // The strings come back in display order, one per line added below, so the order of the
        // checks here must match the order PartyDeleteRules.Lines produces them; an extra or
        // missing string shifts every later line.
        var strings = PartyDeleteRules.Lines(preview, symbol);
        // Advanced only for lines that are actually added, so a skipped returns or bookings line
        // consumes no string.
        var index = 0;
        var lines = new List<DeleteLine>
        {
            new("receipt", strings[index++], preview.Bills == 0, false),
        };

        if (preview.Returns > 0)
        {
            lines.Add(new DeleteLine("undo-2", strings[index++], false, false));
        }

        if (preview.Bookings > 0)
        {
            lines.Add(new DeleteLine("package-open", strings[index++], false, false));
        }

        // Always present, like the bills line; IsZero marks an empty ledger so the view can mute
        // it.
        lines.Add(new DeleteLine("book-open", strings[index++], preview.LedgerEntries == 0, false));

        if (preview.HasBalance)
        {
            // No increment: the balance line is the last one, so the index is not read again.
            lines.Add(new DeleteLine("wallet", strings[index], false, true));
        }

        Lines = lines;
        HeldAdvanceWarning = PartyDeleteRules.HeldAdvanceWarning(preview, symbol);
        LinkedNote = PartyDeleteRules.LinkedNote(preview);
    }

    public PartyDeletePreview Preview { get; }

    public override string Title => PartyDeleteRules.Title(Preview.Kind);

    public override string Icon => "triangle-alert";

    public override string Tone => "danger";

    public override double Width => 480;

    public string Name => Preview.Name;

    public IReadOnlyList<DeleteLine> Lines { get; }

    public string? HeldAdvanceWarning { get; }

    public string? LinkedNote { get; }

    public static string StockNote => PartyDeleteRules.StockNote;

    public static string Intro => "Deleting removes this party and everything recorded against it:";

    public string ConfirmLabel => PartyDeleteRules.ConfirmLabel(Preview);

    /// <summary>
    /// Typed against the name, because this is forever. The button stays
    /// unavailable until the name itself is typed, and always while the
    /// party is still linked.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    public partial string Typed { get; set; } = string.Empty;

    public override ICommand? Primary => DeleteCommand;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        // The dialog closes only when the delete reports success; on false it stays open with the
        // typed name kept.
        if (_delete(this))
        {
            Complete(true);
        }
    }

    /// <summary>
    /// A linked party can never be deleted, whatever is typed; the name check alone is not enough.
    /// </summary>
    private bool CanDelete() =>
        !Preview.IsLinked && PartyDeleteRules.NameMatches(Typed, Preview.Name);
}
