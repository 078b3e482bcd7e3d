using QuavaRix.Core;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Transfers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Transfers;

/// <summary>
/// Receiving a transfer (SPEC.md §25.2): a list of every line, accepted in full by default with
/// editable Received fields. §25.2 forbids the POS receiving "nothing without justification" —
/// zero accepted must be entered deliberately — so an empty field is an error, not a default 0.
/// </summary>
public sealed partial class ReceiveTransferDialog : FormDialog
{
    /// <summary>
    /// Performs the actual receive with the per-line quantities and the overall note, and returns
    /// the updated transfer that becomes Result.
    /// </summary>
    private readonly Func<IReadOnlyList<ReceiveLine>, string?, Transfer> receive;

    public ReceiveTransferDialog(Transfer transfer,
        Func<IReadOnlyList<ReceiveLine>, string?, Transfer> receive)
    {
        Transfer = transfer;
        this.receive = receive;
        // One edit row per sent item, in the transfer's own order, so every line is counted and
        // none can be left out of the receive.
        Lines = transfer.Items.Select(i => new ReceiveLineEdit(i)).ToList();
    }

    public Transfer Transfer { get; }
    public IReadOnlyList<ReceiveLineEdit> Lines { get; }

    /// <summary>The received transfer, set once.</summary>
    public Transfer? Result { get; private set; }

    public override string Title => "Receive " + Transfer.Display;
    public override string Subtitle => "From " + Transfer.FromBranchName
        + " · sent " + (LegacyDates.TryParse(Transfer.SentAt) is { } sent ? Fmt.Date(sent) : Transfer.SentAt);
    public override string Icon => "package-check";
    public override string Tone => "success";
    public override double Width => 760;
    public override string SubmitLabel => "Receive";

    public string Hint =>
        "Count what arrived. Change a quantity only when less came, and say why: the shortfall is kept on the transfer.";

    [ObservableProperty] private string notes = string.Empty;
    protected override bool FieldShown(string field) => false;

    /// <summary>
    /// Every line is checked rather than stopping at the first bad one; FormError keeps only the
    /// last failing product's message.
    /// </summary>
    protected override bool Validate()
    {
        var ok = true;

        foreach (var line in Lines)
        {
            // A blank or unparseable field fails here, so zero must be typed as 0 and is never
            // assumed.
            if (Num.Parse(line.ReceivedText) is null)
            {
                FormError = line.Product + ": enter the quantity that came (0 if none).";
                ok = false;
            }
        }

        return ok;
    }

    /// <summary>
    /// Validate has proven every ReceivedText parses, which is why the null-forgiving Value is
    /// used; blank notes are sent as null and the rest trimmed.
    /// </summary>
    protected override void Save() => Result = receive(
        Lines.Select(l => new ReceiveLine(l.Item.Id, Num.Parse(l.ReceivedText)!.Value,
            string.IsNullOrWhiteSpace(l.Note) ? null : l.Note.Trim())).ToList(),
        string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
}

/// <summary>One line of an incoming transfer, with its editable received quantity.</summary>
public sealed partial class ReceiveLineEdit : ObservableObject
{
    public ReceiveLineEdit(TransferItem item)
    {
        // Starts at the full sent quantity, so an untouched line is accepted in full, as the hint
        // tells staff.
        receivedText = TransferRules.Qty(item.QtySent);
        note = string.Empty;

        Item = item;
    }

    public TransferItem Item { get; }

    public string Product => Item.ProductName;
    /// <summary>
    /// Only the first ten characters of an expiry of at least that length are shown; a shorter one
    /// shows no expiry at all.
    /// </summary>
    public string Batch => (Item.BatchNumber ?? "—")
        + (Item.ExpiryDate is { Length: >= 10 } x ? "  ·  exp " + x[..10] : string.Empty);
    public string Sent => TransferRules.Qty(Item.QtySent) + " " + Item.UnitType;

    [ObservableProperty] private string receivedText;
    [ObservableProperty] private string note;
}
