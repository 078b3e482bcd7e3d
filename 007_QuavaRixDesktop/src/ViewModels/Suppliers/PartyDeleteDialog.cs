using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Purchases;
using QuavaRix.Domain.Parties.Delete;
using QuavaRix.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>
/// Confirmation before a party and its whole history are deleted. The
/// delete is only offered once the typed name matches the party's name.
/// </summary>
public sealed partial class PartyDeleteDialog : PageDialog<bool>
{
    private readonly Func<string, bool> _delete;

    /// <param name="symbol">The currency symbol amounts are shown with.</param>
    public PartyDeleteDialog(PartyDeletePreview preview, string symbol, Func<string, bool> delete)
    {
        Preview = preview;
        _delete = delete;

        // The bills and khata lines are always listed, even at zero, and are flagged for the zero
        // style. Returns and bookings only appear when there are some.
        var lines = new List<DeleteLine>
        {
            new("receipt", $"{preview.Bills} bills", preview.Bills == 0),
        };
        if (preview.Returns > 0) lines.Add(new DeleteLine("undo-2", $"{preview.Returns} returns"));
        if (preview.Bookings > 0) lines.Add(new DeleteLine("package-open", $"{preview.Bookings} bookings"));
        lines.Add(new DeleteLine("book-open", $"{preview.LedgerEntries} khata entries", preview.LedgerEntries == 0));
        // A balance is flagged as danger because deleting the party drops that money from the
        // books.
        if (preview.HasBalance)
        {
            // What the shop is owed is money to collect, what the shop owes
            // is money to pay.
            lines.Add(new DeleteLine("wallet",
                preview.Balance > 0
                    ? LegacyFormatters.Currency(preview.Balance, symbol) + " they owe you"
                    : LegacyFormatters.Currency(Math.Abs(preview.Balance), symbol) + " you owe them",
                IsDanger: true));
        }
        Lines = lines;

        HeldAdvanceWarning = PartyDeleteRules.HeldAdvanceWarning(preview, symbol);

        // CanDelete and DeleteLabel follow IsBusy.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy))
            {
                OnPropertyChanged(nameof(CanDelete));
                OnPropertyChanged(nameof(DeleteLabel));
            }
        };
    }

    public PartyDeletePreview Preview { get; }

    public override string Title => PartyDeleteRules.Title(Preview.Kind);
    public override string Icon => "triangle-alert";
    public override string Tone => "danger";
    public override double Width => 480;

    public string Name => Preview.Name;
    public string Intro => "This will delete, and cannot be undone:";

    public IReadOnlyList<DeleteLine> Lines { get; }

    public string? HeldAdvanceWarning { get; }
    public string? LinkedNote => PartyDeleteRules.LinkedNote(Preview);

    public string StockNote =>
        "Stock from these bills goes back onto the shelf, so your inventory stays correct. "
        + "Everything else about this party is gone for good — it will not be in any report "
        + "or register afterwards.";

    public string ConfirmLabel => PartyDeleteRules.ConfirmLabel(Preview);

    /// <summary>
    /// A linked party can never be deleted here, whatever name is typed.
    /// </summary>
    public bool CanDelete =>
        IsIdle && !Preview.IsLinked
               && PartyDeleteRules.NameMatches(TypedName, Preview.Name);

    public string DeleteLabel => IsBusy ? "Deleting…" : "Delete permanently";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private string _typedName = string.Empty;

    /// <summary>
    /// Completes with true only when the delete reports that something
    /// was actually deleted.
    /// </summary>
    [RelayCommand]
    public void Delete()
    {
        // Checked again because the command can be invoked even when the button looks disabled.
        if (!CanDelete) return;
        var deleted = false;
        // A false result from the delete, or a failed attempt, leaves the dialog open so the user
        // can see what happened.
        if (Attempt(() => deleted = _delete(TypedName)) && deleted) Complete(true);
    }
}

/// <summary>One bullet in the delete confirmation's list.</summary>
public sealed record DeleteLine(string Icon, string Text, bool IsZero = false, bool IsDanger = false);
