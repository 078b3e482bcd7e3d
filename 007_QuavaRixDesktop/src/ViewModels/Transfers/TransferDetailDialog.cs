/*
 * Shows one transfer read-only as a page dialog whose result is a step string. Facts turns the
 * transfer's people, dates and notes into label/value lines. A received-note line and a
 * called-back or discarded line are added only when those notes exist. Dates go through
 * LegacyDates and show the raw text when parsing fails. The Take command passes one of the step
 * constants to Complete, and the caller acts on it.
 */
using QuavaRix.Core;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Transfers;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Transfers;

/// <summary>
/// One transfer, seen in full (SPEC.md §25.1): the route, what was sent, where it stands, what
/// was received. Its actions are chosen here and returned — SEND / DISCARD / RECEIVE / CALL_BACK.
/// </summary>
public sealed partial class TransferDetailDialog : PageDialog<string>
{
    /// <summary>
    /// Take returns these strings, so callers should compare against these constants; changing a
    /// value breaks that match.
    /// </summary>
    public const string SendStep = "send";
    public const string DiscardStep = "discard";
    public const string ReceiveStep = "receive";
    public const string CallBackStep = "call_back";

    public TransferDetailDialog(TransferRow row)
    {
        Row = row;
    }

    public TransferRow Row { get; }
    public Transfer Transfer => Row.Transfer;

    public override string Title => Transfer.Display;
    public override string Subtitle => Transfer.FromBranchName + "  →  " + Transfer.ToBranchName;
    public override string Icon => "arrow-right-left";

    /// <summary>
    /// Only success and warning pass through; any other row tone shows as brand.
    /// </summary>
    public override string Tone => Row.Tone switch
    {
        "success" => "success",
        "warning" => "warning",
        _ => "brand",
    };

    public override double Width => 760;
    public override string CancelLabel => "Close";

    /// <summary>
    /// Received shows "On the road" only when there is no received date and the status is
    /// in_transit. A cancel note is labelled "Called back" or "Discarded" by the CalledBack flag.
    /// </summary>
    public IReadOnlyList<TransferFact> Facts =>
    [
        new("Status", Row.Status),
        new("Made by", (Transfer.CreatedByName ?? "—") + " · " + When(Transfer.CreatedAt)),
        new("Sent", Transfer.SentAt is { } sent ? When(sent) : "Not yet"),
        new("Received", Transfer.ReceivedAt is { } received
            ? (Transfer.ReceivedByName ?? "—") + " · " + When(received)
            : Transfer.Status == "in_transit" ? "On the road" : "—"),
        new("Notes", Transfer.Notes ?? "—"),
        .. (Transfer.ReceivedNotes is { } note ? new[] { new TransferFact("Received note", note) } : Array.Empty<TransferFact>()),
        .. (Transfer.CancelNote is { } reason ? new[] { new TransferFact(Transfer.CalledBack ? "Called back" : "Discarded", reason) } : Array.Empty<TransferFact>()),
    ];

    public IReadOnlyList<TransferItem> Items => Transfer.Items;

    /// <summary>
    /// The shortage part is added only when ShortageValue is above zero.
    /// </summary>
    public string Totals => "Sent " + TransferRules.Qty(Transfer.QtySent)
        + " · value " + Fmt.Money(Transfer.ValueSent)
        + (Transfer.ShortageValue > 0 ? " · short " + Fmt.Money(Transfer.ShortageValue) : string.Empty);

    private static string When(string text)
        => LegacyDates.TryParse(text) is { } at ? Fmt.DateTime12(at) : text;

    /// <summary>
    /// The step comes in as the command parameter and becomes the dialog's string result through
    /// Complete.
    /// </summary>
    [RelayCommand]
    private void Take(string step) => Complete(step);
}

/// <summary>One explanatory key/value line of the detail.</summary>
public sealed record TransferFact(string Label, string Value);
