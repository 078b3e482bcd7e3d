/*
 * Read-only view model that explains where a bank transaction came from. The constructor flattens
 * the optional EntrySource into header text, a list of labelled fields and bill lines, all
 * preformatted with the currency symbol. With no source, both lists are empty and HasSource is
 * false. Cash banked at a day close is treated as a drawer source and also sets Day. Submitting
 * completes the dialog with true only when Day is set, so the caller can open that journal day.
 */
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Banking;

namespace QuavaRix.Desktop.ViewModels.Banking;

/// <summary>One <c>[glyph] LABEL  value</c> line in the source panel.</summary>
public sealed record SourceField(string Glyph, string Label, string Value, bool Bold = false);

/// <summary>One line of a bill — rendered as Name · Qty · Rate · Total across columns.</summary>
public sealed record SourceLine(string Name, string Qty, string Rate, string Total);

/// <summary>The answer to "where did this come from or go to?" — read-only.
/// Manual entries have no source and no day.</summary>
public sealed class EntrySourceDialog : PageDialog<bool>
{
    public EntrySourceDialog(BankTransaction entry, string accountLabel, EntrySource? source, string symbol)
    {
        Entry = entry;
        Source = source;
        HeaderTitle = (entry.IsIn ? "Money in" : "Money out") + " · " + Fmt.Money(entry.Amount, symbol);
        // When the transaction has no date, the subtitle ends with the separator and nothing after
        // it.
        HeaderSubtitle = accountLabel + " · " + (entry.TxnDateValue is { } d ? Fmt.Date(d) : string.Empty);

        // Drawer entries are recognised only by this exact Kind text.
        var drawer = source?.Kind == "Cash banked at day close";
        // Day is set only for a drawer source that carries a date; the time part is dropped.
        var day = drawer && source!.Date is { } b ? DateOnly.FromDateTime(b) : (DateOnly?)null;
        Day = day;

        var fields = new List<SourceField>();
        if (source != null)
        {
            // For a drawer, the party name is shown as "Drawer" and its phone and address are
            // skipped; a drawer with an empty name adds no party field at all.
            if (drawer && !string.IsNullOrEmpty(source.PartyName))
                fields.Add(new("inbox", "Drawer", source.PartyName, true));
            else if (!string.IsNullOrEmpty(source.PartyName))
            {
                fields.Add(new("user", "Party", source.PartyName, true));
                if (!string.IsNullOrEmpty(source.PartyPhone)) fields.Add(new("phone", "Phone", source.PartyPhone));
                if (!string.IsNullOrEmpty(source.PartyAddress)) fields.Add(new("map-pin", "Address", source.PartyAddress));
            }
            // The same date is labelled "Day" for a drawer and "Date" otherwise.
            if (source.Date is { } when)
                fields.Add(new(drawer ? "book-open" : "calendar", drawer ? "Day" : "Date", Fmt.Date(when)));
            // A missing or zero bill total or paid amount is left out rather than shown as zero.
            if (source.Total is { } total && total > 0) fields.Add(new("receipt", "Bill total", Fmt.Money(total, symbol)));
            if (source.Paid is { } paid && paid > 0) fields.Add(new("banknote", "Paid", Fmt.Money(paid, symbol)));
        }
        Fields = fields;
        // Without a source there are no lines; otherwise each item becomes name, quantity, rate
        // and total as text.
        Lines = source?.Items.Select(l => new SourceLine(l.Name, Fmt.Qty(l.Quantity), Fmt.Money(l.Price, symbol), Fmt.Money(l.Total, symbol))).ToList() ?? [];
    }

    public BankTransaction Entry { get; }
    public EntrySource? Source { get; }

    /// <summary>The journal day the entry posted to — set only for cash banked at a
    /// day close, so only that entry gets a way to open the day.</summary>
    public DateOnly? Day { get; }

    public override string? SubmitLabel => Day is null ? null : "Open this day";
    /// <summary>
    /// Without a Day, Submit does nothing and the dialog stays open.
    /// </summary>
    public override void Submit() { if (Day is not null) Complete(true); }

    public override string Title => HeaderTitle;
    public override string Subtitle => HeaderSubtitle;
    public override string Icon => Entry.IsIn ? "arrow-down-left" : "arrow-up-right";
    public override string Tone => Entry.IsIn ? "success" : "danger";
    public override double Width => 580;
    public override string CancelLabel => "Close";

    public string HeaderTitle { get; }
    public string HeaderSubtitle { get; }
    public bool HasSource => Source is not null;
    public string ManualNote => "You entered this one yourself — there is no bill or payment record behind it.";
    public string CancelledNote => "This bill was cancelled later, but the account entry is still here — the money may genuinely have arrived, and cancelling a bill does not un-receive it. The decision is yours.";
    /// <summary>
    /// This is false when there is no source.
    /// </summary>
    public bool IsCancelled => Source?.IsCancelled == true;
    public IReadOnlyList<SourceField> Fields { get; }
    public IReadOnlyList<SourceLine> Lines { get; }
    public bool HasLines => Lines.Count > 0;
}
