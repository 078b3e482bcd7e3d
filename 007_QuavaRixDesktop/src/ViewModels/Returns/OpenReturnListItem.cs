using System.Linq;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.OpenReturns;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// One returns-without-bill row as the list and the cancel-a-return dialog show it ([SC-075]):
/// the return number and when it happened. The subtitle names who was refunded, how
/// (Cash Refund / Adjust in Balance), what was taken back — never a probable pairing: the
/// typed books keep no link from a return to the invoice it cancelled ([CROSS-124]) and the
/// dialog names that rather than guessing.
/// </summary>
/// <remarks>
/// Also the Returns tab's list row. The only row state a dialog shows is BUSY — a Cancel or a
/// Reprint is in flight for it (the list raises one at a time): setting it repaints that
/// row's buttons through their IsBusy bindings and leaves every other row untouched.
/// </remarks>
public sealed partial class OpenReturnListItem : ObservableObject
{
    /// <summary>False where a return is reprinted but never cancelled — that row keeps no
    /// Cancel button at all.</summary>
    private readonly bool _mayCancel;

    /// <summary>
    /// The cancel permission is fixed per row at construction; the dialog passes the same flag to
    /// every row it builds.
    /// </summary>
    public OpenReturnListItem(QuavaRix.Domain.OpenReturns.OpenReturn ret, bool mayCancel)
    {
        _mayCancel = mayCancel;
        Return = ret;
    }

    public QuavaRix.Domain.OpenReturns.OpenReturn Return { get; }

    /// <summary>
    /// Read straight from the wrapped return on every get; the row itself holds no copy.
    /// </summary>
    public string Number => Return.Number;

    /// <summary>The Tag column and the row tint key on this — a return is a debit.</summary>
    public string Tag => "No bill";

    /// <summary>
    /// A parsed date gets the shared date format; otherwise the stored date text is shown as it
    /// stands, so a row whose date failed to parse still shows something.
    /// </summary>
    public string DateText => Return.DateValue is { } d ? Fmt.Date(d) : Return.Date;

    /// <summary>The money the counter hands back for this return, rupee display.</summary>
    public string TotalText => Fmt.Money(Return.Total);

    /// <summary>Whether the list offers Cancel on this row.</summary>
    public bool ShowsCancel => _mayCancel;

    /// <summary>
    /// Segments join with " · "; a missing customer reads "Walk-in", and the damaged and reason
    /// parts appear only when they apply, so a restocked return with no reason ends after the item
    /// list.
    /// </summary>
    public string Subtitle =>
        (Return.CustomerName ?? "Walk-in")
        + " · " + (Return.IsCash ? "Cash Refund" : "Adjust in Balance")
        + " · " + string.Join(", ", Return.Lines.Select(l =>
            l.ProductName + " × " + LegacyFormatters.Qty(l.Quantity)))
        + (Return.Restock ? string.Empty : " · damaged (not restocked)")
        + (string.IsNullOrEmpty(Return.Reason) ? string.Empty : " · " + Return.Reason);

    /// <summary>True while this row's Cancel or Reprint is running — the buttons go inert.</summary>
    [ObservableProperty]
    private bool _isBusy;
}
